/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class CreateDeliveryNoteView : UserControl
{
    public CreateDeliveryNoteView()
    {
        InitializeComponent();
    }
}
