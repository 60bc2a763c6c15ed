/*
 * Code-behind for the routing create and edit form; its constructor only builds the XAML-defined
 * controls.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class CreateEditRoutingView : UserControl
    {
        public CreateEditRoutingView()
        {
            InitializeComponent();
        }
    }
}
