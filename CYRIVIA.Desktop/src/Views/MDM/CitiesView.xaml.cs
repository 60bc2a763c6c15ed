/*
 * Connects the cities view to CitiesViewModel. Data loads the first time the control is loaded.
 * After that, Escape or a click on the overlay backdrop routes to TryCloseModal. If the view model
 * reports pending changes, UnsavedChangesDialog is shown and its result picks save, cancel-edit or
 * nothing; otherwise the edit is cancelled directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class CitiesView : UserControl
{
    public CitiesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The check skips loading when the view model already holds its data, for example after
        // the control is loaded a second time.
        if (DataContext is CitiesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the modal only while IsEditing is true. Handled is set once the close
        // attempt has run.
        if (e.Key == Key.Escape && DataContext is CitiesViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that started on the card or other children have a different Source and are
        // ignored.
        if (e.Source == sender && DataContext is CitiesViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent click from propagating to the overlay
    }

    private async System.Threading.Tasks.Task TryCloseModal(CitiesViewModel vm)
    {
        if (vm.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(vm.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog is modal, so this call returns only after the user has picked an option.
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
            // With no pending changes, there is no prompt and the edit is cancelled straight away.
            vm.CancelEditCommand.Execute(null);
        }
    }
}
