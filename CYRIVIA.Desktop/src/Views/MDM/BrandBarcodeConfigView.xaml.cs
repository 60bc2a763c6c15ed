/*
 * Loads the brand barcode configuration view model's data on first load, and closes its edit modal
 * when the user presses Escape or clicks the bare overlay. Both ways of closing run TryCloseModal,
 * which shows a save, discard or stay prompt only when the view model reports unsaved changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class BrandBarcodeConfigView : UserControl
{
    public BrandBarcodeConfigView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire each time the control re-enters the visual tree, and the
        // IsDataInitialized check keeps the data from loading again.
        if (DataContext is BrandBarcodeConfigViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is BrandBarcodeConfigViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Source equals sender only when the overlay itself was clicked, not one of its child
        // elements.
        if (e.Source == sender && DataContext is BrandBarcodeConfigViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the card's click as handled stops it from bubbling up to the overlay handler, so
        // a click inside the form leaves the modal open.
        e.Handled = true;
    }

    private async System.Threading.Tasks.Task TryCloseModal(BrandBarcodeConfigViewModel vm)
    {
        if (vm.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(vm.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the dialog closes, so the SaveResult read below already
            // holds the user's choice.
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
