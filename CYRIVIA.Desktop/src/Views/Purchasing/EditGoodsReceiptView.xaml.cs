/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Purchasing
{
    public partial class EditGoodsReceiptView : UserControl
    {
        public EditGoodsReceiptView()
        {
            InitializeComponent();
        }
    }
}
