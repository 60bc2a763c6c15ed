/*
 * Lets Enter leave the product editor by running the view model's cancel command.
 */
using CYRIVIA.Desktop.ViewModels.MDM;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.MDM
{
    public partial class EditProductView : UserControl
    {
        public EditProductView()
        {
            InitializeComponent();
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Global Shortcut List View'a dön (Enter)
            if (e.Key == Key.Enter)
            {
                // PreviewKeyDown tunnels, so this sees Enter before any focused child does; the
                // key is marked handled only when the view model type matches.
                if (DataContext is EditProductViewModel vm)
                {
                    vm.CancelCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }
}
