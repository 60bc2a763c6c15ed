/*
 * Code-behind for the sales order detail control, which only loads its XAML.
 */
using System.Windows.Controls;
using System.Windows;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class SalesOrderDetailView : UserControl
{
    public SalesOrderDetailView()
    {
        InitializeComponent();
    }
}
