/*
 * Code-behind for the stock count edit form that only builds its XAML content.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class EditStockCountView : UserControl
{
    public EditStockCountView()
    {
        InitializeComponent();
    }
}
