namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the blueprint sheet editor window.
/// </summary>
public partial class BlueprintSheetEditorWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BlueprintSheetEditorWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public BlueprintSheetEditorWindow(BlueprintSheetEditorViewModel viewModel)
    {
        this.InitializeComponent();
        // A null view model fails fast here instead of leaving every binding silently empty.
        this.DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Deferred until Loaded, when the window has its laid-out size.
        this.Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }
}
