/*
 * Code-behind for the system settings screen with an edit modal. Data loads on the first Loaded,
 * and Escape or a click on the overlay closes the modal through TryCloseModal, which prompts about
 * unsaved changes before the view model saves or cancels.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class SystemSettingsView : UserControl
{
    public SystemSettingsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SystemSettingsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown sees Escape before the focused control inside the modal, and Handled keeps
        // that control from acting on it.
        if (e.Key == Key.Escape && DataContext is SystemSettingsViewModel vm && vm.IsEditing)
        {
            TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Comparing Source with sender ignores clicks that landed on the modal card or on other
        // elements inside the overlay.
        if (e.Source == sender && DataContext is SystemSettingsViewModel vm)
            TryCloseModal(vm);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the click here keeps it from bubbling up to the overlay handler and closing the
        // modal.
        e.Handled = true;
    }

    private async void TryCloseModal(SystemSettingsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            // SaveResult is read after ShowDialog returns: Save awaits the save command, Discard
            // drops the edits, and Cancel keeps the modal open.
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
}
