/*
 * Code-behind for the permissions screen: it loads data on the first Loaded and closes the edit
 * modal on Escape or an overlay click, prompting through UnsavedChangesDialog when the view model
 * reports unsaved changes.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class PermissionsView : UserControl
{
    public PermissionsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PermissionsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels from the root, so Escape is caught before any control inside the
        // modal; marking it handled keeps that control from acting on it.
        if (e.Key == Key.Escape && DataContext is PermissionsViewModel vm && vm.IsEditing)
        {
            TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Checking Source against sender ignores clicks that started on elements inside the
        // overlay.
        if (e.Source == sender && DataContext is PermissionsViewModel vm)
            TryCloseModal(vm);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it bubbling to ancestor handlers such as the overlay's,
        // so clicks inside the card keep the modal open.
        e.Handled = true;
    }

    private async void TryCloseModal(PermissionsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            // Only Save and Discard act; any other result, such as Cancel, leaves the modal open
            // with its edits.
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
            }
        }
        else
        {
            // With nothing changed, the edit is cancelled at once and no prompt is shown.
            viewModel.CancelEditCommand.Execute(null);
        }
    }
}
