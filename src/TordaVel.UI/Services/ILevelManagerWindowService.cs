/*
 * Shows the level manager window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface ILevelManagerWindowService
{
    void Show();
}
