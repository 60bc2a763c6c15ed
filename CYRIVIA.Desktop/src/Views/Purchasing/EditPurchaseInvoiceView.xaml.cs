/*
 * WPF user control code-behind whose sole work is loading its XAML layout.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Purchasing
{
    public partial class EditPurchaseInvoiceView : UserControl
    {
        public EditPurchaseInvoiceView()
        {
            InitializeComponent();
        }
    }
}
