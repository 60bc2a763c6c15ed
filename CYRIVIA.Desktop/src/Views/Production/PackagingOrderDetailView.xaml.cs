/*
 * Code-behind for the packaging order detail view; its constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class PackagingOrderDetailView : UserControl
    {
        public PackagingOrderDetailView()
        {
            InitializeComponent();
        }
    }
}
