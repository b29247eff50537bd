/*
 * Holds the license key the user types, with change notification, plus fixed instruction text for
 * the activation screen.
 */
namespace TordaVel.UI.ViewModels;

public sealed class LicenseActivationViewModel : ObservableObject
{
    private string licenseKey = string.Empty;

    public string LicenseKey
    {
        get => licenseKey;
        set => SetProperty(ref licenseKey, value);
    }

    public string Instructions =>
        "Enter your TordaVel license key. TordaVel will activate this device with the online licensing service and periodically refresh the license while online.";
}
