namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the print style manager window.
/// </summary>
public partial class PrintStyleManagerWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PrintStyleManagerWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public PrintStyleManagerWindow(PrintStyleManagerViewModel viewModel)
    {
        this.InitializeComponent();
        // A null view model fails fast here instead of leaving the bindings empty.
        this.DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Deferred until Loaded, when the window has its laid-out size.
        this.Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }
}
