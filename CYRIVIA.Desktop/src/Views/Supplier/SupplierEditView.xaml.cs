/*
 * Loads the edit screen's XAML and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierEditView : UserControl
{
    public SupplierEditView()
    {
        InitializeComponent();
    }
}
