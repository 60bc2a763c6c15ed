/*
 * Code-behind for a purchase invoice detail view that only loads its XAML.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class PurchaseInvoiceDetailView : UserControl
{
    public PurchaseInvoiceDetailView()
    {
        InitializeComponent();
    }
}
