/*
 * Code-behind for a production order detail view that only loads its XAML.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production;

public partial class ProductionOrderDetailView : UserControl
{
    public ProductionOrderDetailView()
    {
        InitializeComponent();
    }
}
