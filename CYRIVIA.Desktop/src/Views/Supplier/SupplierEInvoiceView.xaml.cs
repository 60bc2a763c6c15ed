/*
 * Code-behind for the e-invoice screen, which has two edit modals: settings and profile. Each
 * modal has its own overlay handler and its own close method with separate unsaved-change checks,
 * detail text, save command and cancel command. The two modals share one card handler. Escape
 * picks the modal to close from the view model's editing flags. Data is loaded once through
 * LoadDataCommand on Loaded. Each close method shows an UnsavedChangesDialog when there are
 * pending changes and acts on SaveResult only when ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierEInvoiceView : UserControl
{
    public SupplierEInvoiceView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The IsDataInitialized check stops a repeated Loaded event from reloading the e-invoice
        // data.
        if (DataContext is SupplierEInvoiceViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SupplierEInvoiceViewModel viewModel)
        {
            // The profile modal is checked first. If both editing flags are set, Escape closes only
            // the profile modal and leaves settings editing active.
            if (viewModel.IsEditingProfile)
            {
                TryCloseProfileModal(viewModel);
                e.Handled = true;
            }
            else if (viewModel.IsEditing)
            {
                TryCloseSettingsModal(viewModel);
                e.Handled = true;
            }
        }
    }

    // Settings modal overlay click
    private void SettingsModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This handler has no e.Source or IsEditing check. Any left-button press that reaches it
        // tries to close the settings modal.
        if (DataContext is SupplierEInvoiceViewModel viewModel)
        {
            TryCloseSettingsModal(viewModel);
        }
    }

    // Profile modal overlay click
    private void ProfileModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SupplierEInvoiceViewModel viewModel)
        {
            TryCloseProfileModal(viewModel);
        }
    }

    // Card click - prevent propagation to overlay
    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The settings card and the profile card share this handler. Marking the press handled
        // keeps it from reaching whichever overlay lies behind the card.
        e.Handled = true;
    }

    /// <summary>
    /// Settings changes are judged with HasUnsavedChanges and GetChangeDetails. These are kept
    /// apart from the profile's own pair of methods, so the two modals never report each other's
    /// edits.
    /// </summary>
    private void TryCloseSettingsModal(SupplierEInvoiceViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
            dialog.Owner = Window.GetWindow(this);

            // Only a true dialog result leads to the switch. When ShowDialog returns false or
            // null, the settings edit stays open.
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        // The save runs through Execute without being awaited, so this method
                        // returns before the save completes.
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

    /// <summary>
    /// Mirrors TryCloseSettingsModal, but checks HasUnsavedProfileChanges and
    /// GetProfileChangeDetails and runs the profile commands. A profile close therefore never saves
    /// or cancels the settings edit.
    /// </summary>
    private void TryCloseProfileModal(SupplierEInvoiceViewModel viewModel)
    {
        if (viewModel.HasUnsavedProfileChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetProfileChangeDetails());
            dialog.Owner = Window.GetWindow(this);

            // The profile edit is saved or discarded only when the dialog returns true. Any other
            // result leaves the profile modal open.
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        viewModel.SaveProfileCommand.Execute(null);
                        break;
                    case SaveAction.Discard:
                        viewModel.CancelProfileEditCommand.Execute(null);
                        break;
                    case SaveAction.Cancel:
                    default:
                        break;
                }
            }
        }
        else
        {
            // With no pending profile changes, CancelProfileEditCommand closes the modal without a
            // prompt.
            viewModel.CancelProfileEditCommand.Execute(null);
        }
    }
}
