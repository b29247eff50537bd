/*
 * Splash window that only loads its XAML-defined content.
 */
using System.Windows;

namespace TordaVel.UI;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        this.InitializeComponent();
    }
}
