/*
 * Code-behind for a credit user control that loads data once and closes its edit modal through
 * Enter or an overlay click. TryCloseModal prompts only when the view model has unsaved changes.
 * Here the prompt's SaveResult is read only when ShowDialog returns true. SaveCommand runs
 * synchronously from a plain void method.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerCreditView : UserControl
    {
        public CustomerCreditView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CustomerCreditViewModel viewModel && !viewModel.IsDataInitialized)
            {
                // Calls LoadDataAsync directly rather than through a command, awaited inside an
                // async void handler.
                await viewModel.LoadDataAsync();
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CustomerCreditViewModel viewModel && viewModel.IsEditing)
                {
                    TryCloseModal(viewModel);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// This handler has no Source check. It relies on ModalCard_MouseLeftButtonDown marking
        /// card clicks handled, so only clicks outside the card arrive here.
        /// </summary>
        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CustomerCreditViewModel viewModel)
            {
                TryCloseModal(viewModel);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void TryCloseModal(CustomerCreditViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
                dialog.Owner = Window.GetWindow(this);

                // A false or null dialog result skips the switch entirely, leaving the modal open
                // as Cancel would.
                if (dialog.ShowDialog() == true)
                {
                    switch (dialog.SaveResult)
                    {
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                            // Execute starts the save without waiting for it, so TryCloseModal
                            // returns before it completes.
                            viewModel.SaveCommand.Execute(null);
                            break;
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Discard:
                            viewModel.CancelEditCommand.Execute(null);
                            break;
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Cancel:
                            // Modal açık kalır
                            break;
                    }
                }
            }
            else
            {
                viewModel.CancelEditCommand.Execute(null);
            }
        }
    }
}
