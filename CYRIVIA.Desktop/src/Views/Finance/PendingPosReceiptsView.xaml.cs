/*
 * Code-behind with no logic beyond building the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class PendingPosReceiptsView : UserControl
    {
        public PendingPosReceiptsView()
        {
            InitializeComponent();
        }
    }
}
