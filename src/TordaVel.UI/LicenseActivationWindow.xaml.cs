namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the license activation window.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseActivationWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public LicenseActivationWindow(LicenseActivationViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
        this.Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // A missing or mistyped DataContext and a blank or whitespace-only key are treated alike:
        // the dialog stays open with a warning.
        if (this.DataContext is not LicenseActivationViewModel viewModel ||
            string.IsNullOrWhiteSpace(viewModel.LicenseKey))
        {
            MessageBox.Show(
                this,
                "Enter a license key before activating.",
                "TordaVel License Activation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        this.DialogResult = true;
    }
}
