/*
 * Code-behind for the company editor, with the same flow as the other editable admin screens. Data
 * loads once on first show. Enter or a click outside the card routes to TryCloseModal, which
 * either cancels the edit directly or, when changes are pending, shows the unsaved-changes dialog
 * and saves, discards or stays open based on its answer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class CompaniesView : UserControl
{
    public CompaniesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Guarding on IsDataInitialized stops repeated Loaded events, which occur whenever the
        // control re-enters the visual tree, from reloading.
        if (DataContext is CompaniesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is CompaniesViewModel vm && vm.IsEditing)
            {
                TryCloseModal(vm);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Source == sender && DataContext is CompaniesViewModel vm)
        {
            TryCloseModal(vm);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private async void TryCloseModal(CompaniesViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
            dialog.Owner = Window.GetWindow(this);
            // ShowDialog blocks until the user answers, so SaveResult is read only after the
            // dialog has closed.
            dialog.ShowDialog();

            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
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
