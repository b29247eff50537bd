namespace TordaVel.UI;

using System.Windows;
using System.Windows.Controls;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the license settings window.
/// </summary>
public partial class LicenseSettingsWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseSettingsWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public LicenseSettingsWindow(LicenseSettingsViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
        // PasswordBox.Password cannot be data-bound, so the secret is copied in here and copied
        // back by the PasswordChanged handler.
        this.ClaimSecretBox.Password = viewModel.LicensingClaimSecret;
        viewModel.CloseRequested += (_, accepted) =>
        {
            this.DialogResult = accepted;
            this.Close();
        };
        this.Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }

    private void ClaimSecretBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is LicenseSettingsViewModel viewModel)
        {
            // Keeps the view model in step with the box on every change.
            viewModel.LicensingClaimSecret = this.ClaimSecretBox.Password;
        }
    }
}
