/*
 * Code-behind for the roles screen, which has a main edit modal and a permissions modal that can
 * sit above it. Data loads on the first Loaded. Escape and overlay clicks close the permissions
 * modal directly through ClosePermissionsCommand. The main modal instead goes through
 * TryCloseModal, which asks about unsaved changes first and then saves or cancels through the view
 * model.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.SysAdmin
{
    public partial class RolesView : UserControl
    {
        public RolesView()
        {
            InitializeComponent();
        }

        #region Lifecycle Events

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The IsDataInitialized guard stops a second load when Loaded fires again after the
            // control is re-attached.
            if (DataContext is RolesViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The permissions modal is checked first because Escape should close only the topmost
            // modal.
            if (e.Key == Key.Escape && DataContext is RolesViewModel vm)
            {
                // Yetki modalı açıksa önce onu kapat
                if (vm.IsEditingPermissions)
                {
                    // The permissions modal closes with no unsaved-changes prompt, unlike the main
                    // modal.
                    vm.ClosePermissionsCommand.Execute(null);
                    e.Handled = true;
                }
                // Ana modal açıksa kapat
                else if (vm.IsEditing)
                {
                    TryCloseModal(vm);
                    // Handled is set in both branches so that Escape, caught here during
                    // tunnelling, does not reach the focused control inside the modal.
                    e.Handled = true;
                }
            }
        }
        #endregion

        #region Modal Events - Main Modal

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Source equals sender only for clicks on the overlay itself, not on the card inside
            // it.
            if (e.Source == sender && DataContext is RolesViewModel vm)
            {
                TryCloseModal(vm);
            }
        }

        private void PermissionsOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Yetki modalı dışına tıklandığında kapat
            if (e.Source == sender && DataContext is RolesViewModel vm)
            {
                vm.ClosePermissionsCommand.Execute(null);
            }
        }
        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private async void TryCloseModal(RolesViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks until the user answers; on Cancel nothing runs and the main
                // modal stays open.
                dialog.ShowDialog();

                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        await viewModel.SaveCommand.ExecuteAsync(null);
                        break;
                    case SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    case SaveAction.Cancel:
                        break;
                }
            }
            else
            {
                viewModel.CancelEditCommand.Execute(null);
            }
        }

        #endregion

    }
}
