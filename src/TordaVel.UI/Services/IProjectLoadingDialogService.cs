/*
 * Shows a project loading message and returns a handle for the caller to dispose.
 */
namespace TordaVel.UI.Services;

public interface IProjectLoadingDialogService
{
    IDisposable Show(string message);
}
