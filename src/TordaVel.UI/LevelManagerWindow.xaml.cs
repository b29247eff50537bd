namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Hosts the View Manage Levels dialog.
/// </summary>
public partial class LevelManagerWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LevelManagerWindow"/> class.
    /// </summary>
    /// <param name="viewModel">The level manager view model.</param>
    public LevelManagerWindow(LevelManagerViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        this.Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
        // The window owns the view model's lifetime and disposes it on close, so the view model
        // must not be reused afterwards.
        this.Closed += (_, _) => viewModel.Dispose();
    }
}
