/*
 * Code-behind for the cash flow view. It loads data once and cancels editing when the modal
 * backdrop is clicked. The backdrop handler asks the command's CanExecute rather than an editing
 * flag, so whether a cancel happens depends on the command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class CashFlowView : UserControl
    {
        public CashFlowView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CashFlowViewModel vm && !vm.IsDataInitialized)
            {
                // The initialized check prevents a reload when Loaded fires again.
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CashFlowViewModel vm && vm.CancelEditCommand.CanExecute(null))
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stops the click from bubbling up to the overlay handler.
            e.Handled = true;
        }
    }
}
