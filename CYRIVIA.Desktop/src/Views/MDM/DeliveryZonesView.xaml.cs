/*
 * Handles loading and closing for the delivery-zone editor. Loaded runs the load command only
 * while IsDataInitialized is false, and this view never sets that flag itself. Escape during
 * editing and a press on the bare overlay both reach TryCloseModal, while presses inside the card
 * are swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class DeliveryZonesView : UserControl
{
    public DeliveryZonesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeliveryZonesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is DeliveryZonesViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Source equals sender only when the press hit the overlay itself, not an element inside
        // it.
        if (e.Source == sender)
        {
            if (DataContext is DeliveryZonesViewModel vm)
            {
                await TryCloseModal(vm);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private async System.Threading.Tasks.Task TryCloseModal(DeliveryZonesViewModel vm)
    {
        // With no pending changes the editor closes directly; otherwise the modal dialog blocks
        // until the user answers: Save awaits the save, Discard cancels the edit, and Cancel keeps
        // the editor open.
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
