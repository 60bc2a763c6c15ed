/*
 * Code-behind for the brands view that starts the BrandsViewModel's one-time data load and lets
 * Escape or an overlay click dismiss the edit modal. TryCloseModal asks through
 * UnsavedChangesDialog only when the view model reports unsaved changes; otherwise it cancels the
 * edit at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class BrandsView : UserControl
{
    public BrandsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BrandsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The IsEditing check leaves Escape alone when no edit is open, so other controls still
        // receive the key.
        if (e.Key == Key.Escape && DataContext is BrandsViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click whose Source is the overlay itself counts, so presses on the card or other
        // children do nothing here.
        if (e.Source == sender && DataContext is BrandsViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent click from propagating to the overlay
    }

    private async System.Threading.Tasks.Task TryCloseModal(BrandsViewModel vm)
    {
        if (vm.HasUnsavedChanges())
        {
            // GetChangeDetails supplies what the dialog lists. Owner ties the dialog to whichever
            // window hosts this control.
            var dialog = new UnsavedChangesDialog(vm.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await vm.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    vm.CancelEditCommand.Execute(null);
                    break;
                case SaveAction.Cancel:
                    // Do nothing, keep modal open
                    break;
            }
        }
        else
        {
            vm.CancelEditCommand.Execute(null);
        }
    }
}
