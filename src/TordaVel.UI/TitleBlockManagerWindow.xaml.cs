/*
 * Uses the title block manager view model as the data context and, once loaded, fits the window to
 * the screen's working area.
 */
using System;
using System.Windows;
using TordaVel.UI.ViewModels;

namespace TordaVel.UI;

public partial class TitleBlockManagerWindow : Window
{
    public TitleBlockManagerWindow(TitleBlockManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }
}
