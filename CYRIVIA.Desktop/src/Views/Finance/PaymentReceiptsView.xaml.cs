/*
 * Code-behind that drives the payment receipts screen through PaymentReceiptsViewModel. It loads
 * data on the first Loaded event and cancels an active edit on Escape or on an overlay click. It
 * also makes a right-button press select the grid row under the pointer. Handlers act only when
 * DataContext is the expected view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class PaymentReceiptsView : UserControl
    {
        public PaymentReceiptsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PaymentReceiptsViewModel vm && !vm.IsDataInitialized)
            {
                // Once IsDataInitialized is set, later Loaded events, which WPF raises on
                // re-attachment, skip the load.
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is PaymentReceiptsViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is marked handled only when it cancelled an edit, leaving it for
                    // other handlers otherwise.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is PaymentReceiptsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stops the press bubbling to ancestors, so clicks inside the card do not cancel
            // through an enclosing overlay.
            e.Handled = true;
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // Setting selection on the preview press selects the row before its own mouse
                // handling runs.
                row.IsSelected = true;
            }
        }
    }
}
