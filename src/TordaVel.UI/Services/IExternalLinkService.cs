/*
 * Opens a URL given as a string through one method.
 */
namespace TordaVel.UI.Services;

public interface IExternalLinkService
{
    void Open(string url);
}
