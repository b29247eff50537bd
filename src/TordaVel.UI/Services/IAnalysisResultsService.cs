/*
 * Shows a titled block of analysis details to the user.
 */
namespace TordaVel.UI.Services;

public interface IAnalysisResultsService
{
    void Show(string title, string details);
}
