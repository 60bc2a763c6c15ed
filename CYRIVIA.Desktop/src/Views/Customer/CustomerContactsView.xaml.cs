/*
 * Code-behind for a user control that loads contact data on first load and closes its edit modal
 * on Enter or on a click on the bare overlay. Both paths call TryCloseModal, which closes directly
 * when nothing changed. Otherwise it shows UnsavedChangesDialog and acts on its SaveResult. Clicks
 * on the card are marked handled, so they stop before the overlay handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerContactsView : UserControl
    {
        public CustomerContactsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext null ise kontrol et (lokal view olduğu için daha da dikkatli)
            if (DataContext is CustomerContactsViewModel viewModel && !viewModel.IsDataInitialized)
            {
                // IsDataInitialized guards against reloading when WPF raises Loaded again for the
                // same control.
                await viewModel.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Enter is only taken over while IsEditing is true; otherwise it passes through to the
        /// focused element untouched.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CustomerContactsViewModel viewModel && viewModel.IsEditing)
                {
                    TryCloseModal(viewModel);
                    // Runs after TryCloseModal returns at its first await, so Enter is consumed
                    // even while a save is still running.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Overlay'e tıklandığında modal'ı kapat
            if (e.Source == sender)
            {
                if (DataContext is CustomerContactsViewModel viewModel)
                {
                    TryCloseModal(viewModel);
                }
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Kart içindeki tıklamalar dışarıya yeniden Source trick'inde takılmasın diye engelliyoruz
            e.Handled = true;
        }

        private async void TryCloseModal(CustomerContactsViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();

                // Save awaits SaveCommand and Discard runs CancelEditCommand. Cancel, or any other
                // value, changes nothing and leaves IsEditing set.
                switch (dialog.SaveResult)
                {
                    case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                        await viewModel.SaveCommand.ExecuteAsync(null);
                        break;
                    case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Cancel:
                    default:
                        // Modal açık kalır
                        break;
                }
            }
            else
            {
                viewModel.CancelEditCommand.Execute(null);
            }
        }
    }
}
