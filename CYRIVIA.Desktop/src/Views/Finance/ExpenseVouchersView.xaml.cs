/*
 * Code-behind that ties the expense voucher screen to ExpenseVouchersViewModel. It loads data when
 * the control first loads, and it cancels an open edit on Escape or on a click on the modal
 * overlay. Each handler reads the view model from DataContext and does nothing if it holds another
 * type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    /// <summary>
    /// Phiếu chi (Expense vouchers) view
    /// </summary>
    public partial class ExpenseVouchersView : UserControl
    {
        public ExpenseVouchersView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded again when the control re-enters the visual tree, and the
            // IsDataInitialized check stops that from reloading.
            if (DataContext is ExpenseVouchersViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is ExpenseVouchersViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is consumed only while editing, so at other times it keeps routing to
                    // other handlers.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ExpenseVouchersViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it bubbling to ancestor elements, so an enclosing
            // overlay does not cancel the edit for clicks inside the card.
            e.Handled = true;
        }
    }
}
