/*
 * Code-behind for the supplier notes view. It loads data the first time it is shown and controls
 * how the note edit modal closes. Pressing Enter while editing, or clicking the overlay itself,
 * goes through TryCloseModal. Clicks inside the card are marked handled. With unsaved changes,
 * TryCloseModal asks through an UnsavedChangesDialog and then saves, discards, or stays in edit
 * mode. With no changes, it cancels the edit immediately.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierNotesView : UserControl
{
    public SupplierNotesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // ✅ PERFORMANS: Veri henuz yuklenmemisse LoadDataCommand cagir
        if (DataContext is SupplierNotesViewModel viewModel && !viewModel.IsDataInitialized)
        {
            // Loaded can fire again when the control re-enters the visual tree; the
            // IsDataInitialized check keeps that from reloading the data.
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // ✅ ENTER basıldığında düzenleme modunda modal'ı kapat
        if (e.Key == Key.Enter &&
            DataContext is SupplierNotesViewModel viewModel &&
            viewModel.IsEditing)
        {
            TryCloseModal(viewModel);
            // Marking the tunnelling event handled stops Enter from also reaching the focused
            // control inside the modal.
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Overlay'e direkt tıklanırsa (kart dışı) modal'ı kapat
        if (e.Source == sender && DataContext is SupplierNotesViewModel viewModel)
        {
            TryCloseModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Kart içine tıklanırsa overlay'in kapatmasını engelle
        e.Handled = true;
    }

    private async void TryCloseModal(SupplierNotesViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the user answers, so SaveResult is read only after the
            // choice is made.
            dialog.ShowDialog();
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveNoteCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
                    // Cancel: hiçbir şey yapma, düzenlemede kal
            }
            // Returning here means a Cancel result leaves the modal open with the edits intact.
            return;
        }

        // With nothing pending, closing simply cancels the edit.
        viewModel.CancelEditCommand.Execute(null);
    }
}
