/*
 * Loads payment terms on first display and routes the editor's close gestures through one check.
 * Loaded runs the load command only while IsDataInitialized is false, a flag this view does not
 * set. Escape during editing and presses on the bare overlay call TryCloseModal, and presses
 * inside the card are marked handled.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class PaymentTermsView : UserControl
{
    public PaymentTermsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PaymentTermsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is PaymentTermsViewModel vm && vm.IsEditing)
        {
            // TryCloseModal is async void and is not awaited, so the key is marked handled once it
            // returns: after the dialog closes, or at its first incomplete await.
            TryCloseModal(vm);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Source == sender)
        {
            if (DataContext is PaymentTermsViewModel vm)
            {
                TryCloseModal(vm);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private async void TryCloseModal(PaymentTermsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            // Save awaits the save command, Discard cancels the edit, and Cancel leaves the editor
            // open.
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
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
