/*
 * Drives the currencies view from CurrenciesViewModel. The first Loaded event triggers the data
 * load. Escape while editing, or a click directly on the overlay, calls TryCloseModal. That method
 * cancels the edit outright when nothing is unsaved, and otherwise shows UnsavedChangesDialog and
 * acts on its SaveResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class CurrenciesView : UserControl
{
    public CurrenciesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The guard prevents a second load when Loaded fires again after the control is re-added
        // to the visual tree.
        if (DataContext is CurrenciesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is CurrenciesViewModel vm && vm.IsEditing)
        {
            await TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click landing on the overlay itself passes this test, since Source differs for
        // clicks on the card.
        if (e.Source == sender && DataContext is CurrenciesViewModel vm)
        {
            await TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent click from propagating to the overlay
    }

    private async System.Threading.Tasks.Task TryCloseModal(CurrenciesViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog does not return until the dialog closes, so SaveResult is set by then.
            dialog.ShowDialog();

            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    // Save awaits the save command before returning.
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
                // Cancel leaves the edit modal open with its changes intact.
                case SaveAction.Cancel:
                    break;
            }
        }
        else
        {
            viewModel.CancelEditCommand.Execute(null);
        }
    }
}
