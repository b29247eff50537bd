/*
 * Shows the user guide window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface IUserGuideWindowService
{
    void Show();
}
