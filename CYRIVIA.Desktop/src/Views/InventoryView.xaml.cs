/*
 * Code-behind that only builds the control from its XAML, adding no behaviour.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
    }
}
