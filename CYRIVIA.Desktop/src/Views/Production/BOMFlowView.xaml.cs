/*
 * Code-behind whose constructor only builds the XAML-defined UI, with no other logic.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class BOMFlowView : UserControl
    {
        public BOMFlowView()
        {
            InitializeComponent();
        }
    }
}
