/*
 * Shows the print style manager window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface IPrintStyleManagerWindowService
{
    void Show();
}
