/*
 * Shows the symbol manager window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface ISymbolManagerWindowService
{
    void Show();
}
