/*
 * Shows the user guide, and its close button closes the window.
 */
using System.Windows;

namespace TordaVel.UI;

public partial class UserGuideWindow : Window
{
    public UserGuideWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
