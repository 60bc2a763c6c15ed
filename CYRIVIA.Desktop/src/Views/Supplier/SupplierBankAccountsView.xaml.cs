/*
 * Code-behind for the bank-account screen's edit modal. Escape and overlay clicks both close the
 * modal through TryCloseModal. TryCloseModal asks the view model for unsaved changes. If there are
 * any, it shows an UnsavedChangesDialog with the change details, then saves, discards or leaves
 * editing open according to the user's choice. Otherwise it cancels the edit at once. Data is
 * initialized once when the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierBankAccountsView : UserControl
{
    public SupplierBankAccountsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once for the same control, so the IsDataInitialized flag
        // keeps InitializeAsync from running again.
        if (DataContext is SupplierBankAccountsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.InitializeAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SupplierBankAccountsViewModel viewModel)
        {
            if (viewModel.IsEditing)
            {
                // Escape goes through the same unsaved-changes check as an overlay click. Handling
                // it stops the key from reaching the focused field.
                TryCloseModal(viewModel);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press that starts on a child element reports that child as Source. Comparing Source
        // with sender means only presses on the bare overlay close the modal.
        if (e.Source == sender && DataContext is SupplierBankAccountsViewModel viewModel)
        {
            TryCloseModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled stops it from bubbling on to ancestor handlers such as the
        // overlay's, so clicks inside the card keep the modal open.
        e.Handled = true;
    }

    private async void TryCloseModal(SupplierBankAccountsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };

            dialog.ShowDialog();

            // Cancel and any value not listed fall to the default branch, which does nothing.
            // Editing stays active and the modal stays open.
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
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
            viewModel.CancelEditCommand.Execute(null);
        }
    }
}
