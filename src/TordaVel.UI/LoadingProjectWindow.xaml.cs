/*
 * Window with no behaviour beyond loading its XAML-defined content.
 */
using System.Windows;

namespace TordaVel.UI;

public partial class LoadingProjectWindow : Window
{
    public LoadingProjectWindow()
    {
        this.InitializeComponent();
    }
}
