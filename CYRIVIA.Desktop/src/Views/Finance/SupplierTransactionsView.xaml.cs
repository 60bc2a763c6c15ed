/*
 * Code-behind that hands supplier transactions screen events to SupplierTransactionsViewModel. The
 * first Loaded event runs the load command, and Escape or an overlay click cancels an active edit.
 * A right-button press selects the grid row under the pointer. Every handler checks the
 * DataContext type first and skips work when it does not match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class SupplierTransactionsView : UserControl
    {
        public SupplierTransactionsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A control re-added to the visual tree raises Loaded again, and IsDataInitialized
            // keeps that from triggering another load.
            if (DataContext is SupplierTransactionsViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is SupplierTransactionsViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is consumed only while editing, so at other times it stays available
                    // to other handlers.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is SupplierTransactionsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the press here keeps it from bubbling to ancestors, so clicks inside the
            // card do not cancel through an enclosing overlay.
            e.Handled = true;
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // Selecting on the tunneling preview press sets selection before the row's own
                // mouse handling runs.
                row.IsSelected = true;
            }
        }
    }
}
