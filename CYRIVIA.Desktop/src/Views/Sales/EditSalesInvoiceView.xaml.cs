/*
 * Builds the control from its XAML and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class EditSalesInvoiceView : UserControl
{
    public EditSalesInvoiceView()
    {
        InitializeComponent();
    }
}
