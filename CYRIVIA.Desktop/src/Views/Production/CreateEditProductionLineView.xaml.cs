/*
 * Code-behind for the production line form; its constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class CreateEditProductionLineView : UserControl
    {
        public CreateEditProductionLineView()
        {
            InitializeComponent();
        }
    }
}
