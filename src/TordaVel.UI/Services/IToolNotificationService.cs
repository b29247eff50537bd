/*
 * Shows a warning message about a tool to the user.
 */
namespace TordaVel.UI.Services;

public interface IToolNotificationService
{
    void ShowToolWarning(string message);
}
