using System.Windows;

namespace CYRIVIA.Desktop;

/// <summary>Shown while the host starts, until the login window is up.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
