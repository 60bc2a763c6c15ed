using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerBankAccountsView : UserControl
    {
        public CustomerBankAccountsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the view is re-shown. IsDataInitialized limits
            // InitializeAsync to the first load.
            if (DataContext is CustomerBankAccountsViewModel viewModel && !viewModel.IsDataInitialized)
            {
                await viewModel.InitializeAsync();
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Don't treat Enter as "close modal" — ValidatingTextBox already commits
            // its value on Enter (via LostFocus→UpdateSource). Calling CancelEdit()
            // here would REVERT uncommitted changes instead of keeping them.
            if (e.Key == Key.Escape)
            {
                if (DataContext is CustomerBankAccountsViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the card never reach here, because ModalCard_MouseLeftButtonDown marks
            // them handled. Any edits are cancelled without a save prompt.
            if (DataContext is CustomerBankAccountsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // Prevent click from reaching overlay
        }
    }
}
