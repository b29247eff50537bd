namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.ViewModels;

/// <summary>
/// Represents the main window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    /// <param name="viewModel">Stores the view model.</param>
    public MainWindow(MainWindowViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;

        // Fit the window to the visible monitor: this keeps the initial size
        // under the working area (respecting taskbars and multi-monitor setups).
        this.FitToWorkingArea();
    }

    /// <summary>
    /// Runs in the constructor, so the first display already uses these sizes.
    /// </summary>
    private void FitToWorkingArea()
    {
        var workArea = SystemParameters.WorkArea;

        // Do not let MinWidth/MinHeight exceed a genuinely small monitor's
        // working area, and do not let the default size exceed it either.
        this.MinWidth = Math.Min(480, workArea.Width);
        // On a 400×300 working area, the minimums shrink to 400×300.
        this.MinHeight = Math.Min(360, workArea.Height);

        // Keep reasonable defaults on larger displays while never exceeding
        // the visible working area.
        this.Width = Math.Min(1100, Math.Max(this.MinWidth, workArea.Width * 0.9));
        // With a 1280×720 area, 0.9×720=648 is under 700, so the height is 648.
        this.Height = Math.Min(700, Math.Max(this.MinHeight, workArea.Height * 0.9));

        // For example, a 1920-wide area with width 1100 gives Left = workArea.Left + 410.
        this.Left = workArea.Left + Math.Max(0, (workArea.Width - this.Width) / 2);
        this.Top = workArea.Top + Math.Max(0, (workArea.Height - this.Height) / 2);
    }
}
