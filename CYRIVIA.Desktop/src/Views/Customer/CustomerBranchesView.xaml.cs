/*
 * Code-behind for a user control that loads its view model's data on first load and lets the user
 * leave its edit modal with Enter or with a click on the overlay around the modal card. Every
 * close path goes through TryCloseModal. It prompts with UnsavedChangesDialog only when the view
 * model reports unsaved changes. The card handler marks its clicks handled so they never reach the
 * overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    public partial class CustomerBranchesView : UserControl
    {
        public CustomerBranchesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, and the
        /// IsDataInitialized check stops a second load. The pattern match also skips loading while
        /// DataContext is null or of another type.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext null ise dikkatlice kontrol et
            if (DataContext is CustomerBranchesViewModel viewModel && !viewModel.IsDataInitialized)
            {
                await viewModel.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels down from this control, so Enter is seen here before a focused
        /// text box in the modal gets it.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CustomerBranchesViewModel viewModel && viewModel.IsEditing)
                {
                    TryCloseModal(viewModel);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// e.Source equals sender only when the overlay itself was hit, not an element inside it.
        /// </summary>
        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sadece overlay'e tıklanırsa modal'ı kapat (kart içine tıklanırsa etkilenmesin)
            if (e.Source == sender)
            {
                if (DataContext is CustomerBranchesViewModel viewModel)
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

        /// <summary>
        /// As async void, it returns to its caller at the first incomplete await, so callers carry
        /// on before SaveCommand finishes.
        /// </summary>
        private async void TryCloseModal(CustomerBranchesViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks until the dialog closes; its return value is ignored here and
                // only SaveResult decides the outcome.
                dialog.ShowDialog();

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
                // With no pending changes the modal closes at once through CancelEditCommand,
                // without a prompt.
                viewModel.CancelEditCommand.Execute(null);
            }
        }
    }
}
