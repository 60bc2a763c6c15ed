/*
 * Code-behind for a supplier address screen with an edit modal. Data loads on the first Loaded,
 * and Escape or a click on the overlay closes the modal through TryCloseModal, which asks about
 * unsaved changes before telling the view model to save or cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierAddressesView : UserControl
{
    public SupplierAddressesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again whenever the control is re-attached to the visual tree, so
        // IsDataInitialized stops the data from loading twice.
        if (DataContext is SupplierAddressesViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is caught during tunnelling, before the focused control in the modal, and marked
        // handled.
        if (e.Key == Key.Escape && DataContext is SupplierAddressesViewModel vm && vm.IsEditing)
        {
            TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Source equals sender only when the overlay itself was clicked, not an element inside it.
        if (e.Source == sender && DataContext is SupplierAddressesViewModel vm)
            TryCloseModal(vm);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private async void TryCloseModal(SupplierAddressesViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the dialog closes, so SaveResult is read only after the user
            // has chosen; Cancel leaves the modal open with its edits untouched.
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
}
