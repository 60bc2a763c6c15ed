/*
 * Code-behind for the cash register view. It loads the view model once and cancels an open edit on
 * Escape or on a click on the modal backdrop. Every handler does nothing unless the DataContext is
 * a CashRegisterViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class CashRegisterView : UserControl
    {
        public CashRegisterView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CashRegisterViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null!);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so this handler sees Escape before focused inputs do.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is CashRegisterViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Marked handled only while editing, so Escape otherwise reaches child
                    // controls.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CashRegisterViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the click keeps it from bubbling to an ancestor overlay handler that would
            // cancel editing.
            e.Handled = true;
        }
    }
}
