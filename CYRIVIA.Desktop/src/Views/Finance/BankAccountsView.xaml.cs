/*
 * Code-behind for the bank account list, which loads its view model once and cancels an open edit
 * when Escape is pressed or the backdrop is clicked. Each handler acts only when the DataContext
 * is a BankAccountsViewModel. Data loading is skipped once the view model reports it is
 * initialized.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class BankAccountsView : UserControl
    {
        public BankAccountsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control re-enters the visual
        /// tree, so the initialized flag stops a repeat load.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is BankAccountsViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null!);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so this runs before the focused child sees Escape.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is BankAccountsViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is consumed only while editing; otherwise it continues to the child
                    // elements.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is BankAccountsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it bubbling up the element tree, so an ancestor
            // overlay handler does not cancel the edit.
            e.Handled = true;
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // This selects the right-clicked row before any context menu opens.
                row.IsSelected = true;
            }
        }
    }
}
