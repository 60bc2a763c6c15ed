/*
 * Loads district data on first display and guards the editor's close gestures. The load command
 * runs from Loaded only while IsDataInitialized is false, and the view never sets that flag.
 * Escape during editing and presses on the bare overlay both go to TryCloseModal, and presses
 * inside the card are marked handled so they bubble no further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class DistrictsView : UserControl
{
    public DistrictsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DistrictsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is DistrictsViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Source matches sender only for a press on the overlay's own surface.
        if (e.Source == sender)
        {
            if (DataContext is DistrictsViewModel vm)
            {
                await TryCloseModal(vm);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private async System.Threading.Tasks.Task TryCloseModal(DistrictsViewModel vm)
    {
        // Unsaved changes open a blocking dialog whose answer saves, discards through CancelEdit,
        // or keeps editing; otherwise CancelEdit runs at once.
        if (vm.HasUnsavedChanges())
        {
            var dialog = new CYRIVIA.Desktop.Views.Dialogs.UnsavedChangesDialog(vm.GetChangeDetails())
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
                    break;
            }
        }
        else
        {
            vm.CancelEditCommand.Execute(null);
        }
    }
}
