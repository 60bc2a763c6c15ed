/*
 * Code-behind for the countries view. It runs the view model's load command once on first load and
 * lets the user dismiss the edit modal with Escape or with a click on the overlay behind the card.
 * Closing goes through TryCloseModal, which prompts with UnsavedChangesDialog only when
 * HasUnsavedChanges returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class CountriesView : UserControl
{
    public CountriesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded may be raised more than once for the same control, and IsDataInitialized keeps
        // the load to a single run.
        if (DataContext is CountriesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The pattern match requires a CountriesViewModel that is editing; any other key or state
        // falls through untouched.
        if (e.Key == Key.Escape && DataContext is CountriesViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // There is no IsEditing check on this path; it relies only on the overlay itself being the
        // click's Source.
        if (e.Source == sender && DataContext is CountriesViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent click from propagating to the overlay
    }

    private async System.Threading.Tasks.Task TryCloseModal(CountriesViewModel vm)
    {
        if (vm.HasUnsavedChanges())
        {
            // Owner set to the hosting window keeps the prompt tied to that window while it is
            // shown.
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
            // When nothing has changed, cancel-edit closes the modal without asking.
            vm.CancelEditCommand.Execute(null);
        }
    }
}
