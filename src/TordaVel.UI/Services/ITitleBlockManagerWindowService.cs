/*
 * Shows the title block manager window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface ITitleBlockManagerWindowService
{
    void Show();
}
