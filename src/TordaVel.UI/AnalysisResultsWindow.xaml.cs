using System.Windows;

namespace TordaVel.UI;

public partial class AnalysisResultsWindow : Window
{
    public AnalysisResultsWindow(string title, string details)
    {
        InitializeComponent();
        Title = title;
        DetailsTextBox.Text = details;
        Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
