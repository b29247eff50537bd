/*
 * Shows a materials view bound to its view model and asks that view model to refresh once the
 * window has loaded.
 */
using System.Windows;
using TordaVel.UI.ViewModels;

namespace TordaVel.UI;

public partial class ProfessionalMaterialsWindow : Window
{
    private readonly ProfessionalMaterialsViewModel viewModel;
    public ProfessionalMaterialsWindow(ProfessionalMaterialsViewModel viewModel)
    {
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        this.InitializeComponent();
        this.DataContext = viewModel;
        this.Loaded += this.OnLoaded;
    }
    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread after the refresh.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await this.viewModel.RefreshAsync().ConfigureAwait(true);
}
