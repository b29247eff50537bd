/*
 * Asks the user for a license key and returns it as a nullable string.
 */
namespace TordaVel.UI.Services;

public interface ILicenseActivationDialogService
{
    string? PromptForLicenseKey();
}
