/*
 * Code-behind that only loads the control's XAML; no handlers.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CreatePaymentReceiptView : UserControl
{
    public CreatePaymentReceiptView()
    {
        InitializeComponent();
    }
}
