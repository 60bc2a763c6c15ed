/*
 * Code-behind that just loads its XAML, with no handlers.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CreateTransferView : UserControl
{
    public CreateTransferView()
    {
        InitializeComponent();
    }
}
