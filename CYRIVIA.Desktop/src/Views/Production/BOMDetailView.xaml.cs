/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class BOMDetailView : UserControl
    {
        public BOMDetailView()
        {
            InitializeComponent();
        }
    }
}
