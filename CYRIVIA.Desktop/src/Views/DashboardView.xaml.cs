/*
 * Code-behind that only loads the dashboard's XAML layout.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
