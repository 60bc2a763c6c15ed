/*
 * Code-behind for the supplier contacts edit modal. Contact data is loaded through LoadDataCommand
 * the first time the control loads. Escape while editing and presses on the bare overlay both call
 * TryCloseModal. TryCloseModal shows an UnsavedChangesDialog only when the view model reports
 * unsaved changes, and then maps the chosen SaveAction to SaveCommand, CancelEditCommand or no
 * action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierContactsView : UserControl
{
    public SupplierContactsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The IsDataInitialized check skips the load when Loaded fires again for a control that
        // already has data.
        if (DataContext is SupplierContactsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SupplierContactsViewModel viewModel)
        {
            if (viewModel.IsEditing)
            {
                // Closing by Escape asks about unsaved changes just as the overlay does. The
                // handled key then goes no further.
                TryCloseModal(viewModel);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Because of the Source equals sender test, a press that bubbles up from an element inside
        // the overlay is ignored.
        if (e.Source == sender && DataContext is SupplierContactsViewModel viewModel)
        {
            TryCloseModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The card swallows its own left-button presses so they do not bubble to the overlay and
        // close the modal.
        e.Handled = true;
    }

    private async void TryCloseModal(SupplierContactsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };

            dialog.ShowDialog();

            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    // The save is awaited before the handler returns.
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
                case SaveAction.Cancel:
                default:
                    break;
            }
        }
        else
        {
            // With nothing to lose, closing simply cancels the edit without asking.
            viewModel.CancelEditCommand.Execute(null);
        }
    }
}
