namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Hosts the View estimate rates dialog.
/// </summary>
public partial class EstimateRatesManagerWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EstimateRatesManagerWindow"/> class.
    /// </summary>
    /// <param name="viewModel">The rates view model.</param>
    public EstimateRatesManagerWindow(EstimateRatesManagerViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
        // The view model decides when the dialog ends, and ShowDialog returns its accepted flag.
        // Setting DialogResult is only valid on a window opened with ShowDialog.
        viewModel.CloseRequested += (_, accepted) =>
        {
            this.DialogResult = accepted;
            this.Close();
        };
    }
}
