/*
 * Code-behind for the supplier credit edit modal. Data is loaded once through LoadDataCommand when
 * the control loads. Escape while editing and overlay presses both route to TryCloseModal, which
 * runs synchronously. If the view model reports unsaved changes, TryCloseModal shows an
 * UnsavedChangesDialog and acts on its SaveResult only when ShowDialog returns true. Otherwise it
 * cancels the edit directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierCreditView : UserControl
{
    public SupplierCreditView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded may be raised again for the same control, so the IsDataInitialized guard keeps
        // data from being loaded twice.
        if (DataContext is SupplierCreditViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SupplierCreditViewModel viewModel)
        {
            if (viewModel.IsEditing)
            {
                // Escape while editing runs the unsaved-changes check instead of reaching the
                // focused control.
                TryCloseModal(viewModel);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Unlike the Escape path, this handler does not check IsEditing or e.Source. Any
        // left-button press that reaches it starts the close attempt.
        if (DataContext is SupplierCreditViewModel viewModel)
        {
            TryCloseModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses inside the card are marked handled here so they do not bubble on to the overlay.
        e.Handled = true;
    }

    private void TryCloseModal(SupplierCreditViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
            dialog.Owner = Window.GetWindow(this);
            
            // SaveResult is read only when ShowDialog returns true. A false or null result leaves
            // editing unchanged.
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        // SaveCommand is run with Execute and not awaited, so the method returns
                        // without waiting for the save to finish.
                        viewModel.SaveCommand.Execute(null);
                        break;
                    case SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    case SaveAction.Cancel:
                    default:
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
