/*
 * Dialog that edits project publishing information through its view model and, on save, exposes
 * the created information as Result while closing with a true dialog result.
 */
using System.Windows;
using TordaVel.Core.Projects;
using TordaVel.UI.ViewModels;

namespace TordaVel.UI;

public partial class ProjectInformationWindow : Window
{
    private readonly ProjectInformationWindowViewModel viewModel;
    public ProjectInformationWindow(ProjectInformationWindowViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }
    public ProjectPublishingInformation? Result { get; private set; }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If the view model cannot create the information, the dialog stays open with Result
        // unset.
        if (!this.viewModel.TryCreate(out var information)) return;
        Result = information;
        DialogResult = true;
    }
}
