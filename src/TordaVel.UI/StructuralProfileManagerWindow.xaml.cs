namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the structural profile manager window.
/// </summary>
public partial class StructuralProfileManagerWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StructuralProfileManagerWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public StructuralProfileManagerWindow(StructuralProfileManagerViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // The view model decides when the dialog ends, and its accepted flag becomes the value
        // ShowDialog returns.
        viewModel.CloseRequested += (_, accepted) =>
        {
            this.DialogResult = accepted;
            this.Close();
        };
    }
}
