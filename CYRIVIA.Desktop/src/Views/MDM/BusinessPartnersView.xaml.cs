/*
 * Wires the business partners view to its view model. On first load it runs the load command once.
 * Escape, or a click on the bare overlay, tries to close the edit modal through TryCloseModal.
 * When unsaved changes exist, that method lets UnsavedChangesDialog decide between saving,
 * discarding and staying open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class BusinessPartnersView : UserControl
{
    public BusinessPartnersView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded is raised again whenever the view is re-attached, so without this flag check each
        // re-attach would load the data again.
        if (DataContext is BusinessPartnersViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is BusinessPartnersViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Comparing Source with sender filters out clicks that began on elements inside the
        // overlay.
        if (e.Source == sender && DataContext is BusinessPartnersViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent click from propagating to the overlay
    }

    private async System.Threading.Tasks.Task TryCloseModal(BusinessPartnersViewModel vm)
    {
        if (vm.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(vm.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            // A Save choice awaits the save command, and Discard runs cancel-edit. Cancel leaves
            // both the modal and its edits in place.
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
            // There is nothing unsaved, so the edit closes without any prompt.
            vm.CancelEditCommand.Execute(null);
        }
    }
}
