/*
 * Code-behind for the bank transactions view. It loads its view model once and cancels an open
 * edit when Escape is pressed or the modal backdrop is clicked. Every handler checks that the
 * DataContext is a BankTransactionsViewModel and, except on load, that it is editing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class BankTransactionsView : UserControl
    {
        public BankTransactionsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is BankTransactionsViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null!);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so Escape is seen here before the focused child control.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is BankTransactionsViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is swallowed only while editing; otherwise it passes on.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is BankTransactionsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the click stops it bubbling to an ancestor overlay handler, which would
            // cancel the edit.
            e.Handled = true;
        }
    }
}
