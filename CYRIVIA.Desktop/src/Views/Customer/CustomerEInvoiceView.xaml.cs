/*
 * Code-behind for an e-invoice user control with two edit modals, settings and profile, each with
 * its own unsaved-changes check and save and cancel commands. Loaded fetches data once through
 * LoadDataAsync. Enter and overlay clicks route to TryCloseSettingsModal or TryCloseProfileModal.
 * Each one closes directly when nothing changed, and otherwise asks UnsavedChangesDialog. The
 * shared card handler marks clicks inside either card handled so that neither overlay handler runs
 * for them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerEInvoiceView : UserControl
    {
        public CustomerEInvoiceView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The IsDataInitialized check keeps a repeated Loaded event from fetching the data
            // again.
            if (DataContext is CustomerEInvoiceViewModel viewModel && !viewModel.IsDataInitialized)
            {
                await viewModel.LoadDataAsync();
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CustomerEInvoiceViewModel viewModel)
                {
                    // The profile modal is checked first, so if IsEditingProfile and IsEditing are
                    // both true, Enter targets only the profile modal.
                    if (viewModel.IsEditingProfile)
                    {
                        TryCloseProfileModal(viewModel);
                        e.Handled = true;
                    }
                    else if (viewModel.IsEditing)
                    {
                        TryCloseSettingsModal(viewModel);
                        // Enter is left unhandled when neither modal is open.
                        e.Handled = true;
                    }
                }
            }
        }

        private void SettingsModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sadece overlay'e (dışarıya) tıklanırsa modal'ı kapat
            // ModalCard içindeki tıklamalar MouseLeftButtonDown olayını ModalCard Border'ında e.Handled = true ile durdurdu,
            // O yüzden bu olay sadece dışarıya tıklanınca tetiklenecektir.
            if (DataContext is CustomerEInvoiceViewModel viewModel)
            {
                TryCloseSettingsModal(viewModel);
            }
        }

        /// <summary>
        /// Like the settings overlay, there is no Source check here; card clicks are excluded only
        /// by ModalCard_MouseLeftButtonDown.
        /// </summary>
        private void ProfileModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CustomerEInvoiceViewModel viewModel)
            {
                TryCloseProfileModal(viewModel);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Modal içindeki tıklamaların Overlay'e (arka plana) bubble etmesini engeller
            e.Handled = true;
        }

        /// <summary>
        /// Closes the settings modal, tied to IsEditing, HasUnsavedChanges, SaveCommand and
        /// CancelEditCommand.
        /// </summary>
        private void TryCloseSettingsModal(CustomerEInvoiceViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
                dialog.Owner = Window.GetWindow(this);
                
                // The SaveResult switch runs only when ShowDialog returns true; any other dialog
                // result leaves the settings modal open.
                if (dialog.ShowDialog() == true)
                {
                    switch (dialog.SaveResult)
                    {
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                            // Execute starts the save without awaiting it, so this method returns
                            // before saving completes.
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
                // No pending settings changes, so the modal closes without prompting.
                viewModel.CancelEditCommand.Execute(null);
            }
        }

        /// <summary>
        /// Mirrors TryCloseSettingsModal for the profile modal, using HasUnsavedProfileChanges,
        /// GetProfileChangeDetails, SaveProfileCommand and CancelProfileEditCommand instead.
        /// </summary>
        private void TryCloseProfileModal(CustomerEInvoiceViewModel viewModel)
        {
            if (viewModel.HasUnsavedProfileChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetProfileChangeDetails());
                dialog.Owner = Window.GetWindow(this);
                
                // Again a false or null dialog result skips the switch and keeps the profile modal
                // open.
                if (dialog.ShowDialog() == true)
                {
                    switch (dialog.SaveResult)
                    {
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                            viewModel.SaveProfileCommand.Execute(null);
                            break;
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Discard:
                            viewModel.CancelProfileEditCommand.Execute(null);
                            break;
                        case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Cancel:
                            // Modal açık kalır
                            break;
                    }
                }
            }
            else
            {
                // No pending profile changes, so CancelProfileEditCommand closes the modal
                // directly.
                viewModel.CancelProfileEditCommand.Execute(null);
            }
        }
    }
}
