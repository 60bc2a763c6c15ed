/*
 * Code-behind for an inventory transaction form that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class CreateInventoryTransactionView : UserControl
{
    public CreateInventoryTransactionView()
    {
        InitializeComponent();
    }
}
