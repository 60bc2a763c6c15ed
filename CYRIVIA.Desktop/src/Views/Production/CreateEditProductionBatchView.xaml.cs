/*
 * Code-behind for the production batch form; its constructor only builds the XAML-defined
 * controls.
 */
using System.Windows.Controls;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class CreateEditProductionBatchView : UserControl
    {
        public CreateEditProductionBatchView()
        {
            InitializeComponent();
        }
    }
}
