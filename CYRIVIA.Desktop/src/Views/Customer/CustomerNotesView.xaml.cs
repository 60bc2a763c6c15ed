/*
 * Drives two edit modals over CustomerNotesViewModel, one for notes and one for communications,
 * and loads data on Loaded unless the view model is already initialized. Escape, or a click on a
 * modal's overlay, goes to TryCloseNoteModal or TryCloseCommunicationModal. Each helper cancels
 * straight away when nothing has changed. Otherwise it asks through an UnsavedChangesDialog
 * whether to save, discard or stay. Clicks on a modal card are marked handled so they do not
 * bubble further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Customer;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Customer;

/// <summary>
/// Ticari Notlar sekmesi View
/// </summary>
public partial class CustomerNotesView : UserControl
{
    public CustomerNotesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Veri yenileme kontrolü
        // Eğer veriler daha önce yüklenmemişse yükle
        if (DataContext is CustomerNotesViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    /// <summary>
    /// ESC: Modal'ı kapat
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is CustomerNotesViewModel viewModel)
            {
                // The note modal is checked first, so if both edit flags were set, one Escape
                // would close only the note modal.
                if (viewModel.IsEditingNote)
                {
                    TryCloseNoteModal(viewModel);
                    e.Handled = true;
                }
                else if (viewModel.IsEditingCommunication)
                {
                    TryCloseCommunicationModal(viewModel);
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// No IsEditingNote check is made here; the helper decides from the unsaved-change check
    /// whether a prompt is needed.
    /// </summary>
    private void NoteModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomerNotesViewModel viewModel)
        {
            TryCloseNoteModal(viewModel);
        }
    }

    private void CommunicationModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomerNotesViewModel viewModel)
        {
            TryCloseCommunicationModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Not düzenleme modunu kapatmayı dener. Kaydedilmemiş değişiklik varsa onay sorar.
    /// </summary>
    private void TryCloseNoteModal(CustomerNotesViewModel viewModel)
    {
        if (viewModel.HasUnsavedNoteChanges())
        {
            // The dialog is built from the view model's change details so the user sees what would
            // be lost, and Owner ties it to this view's window.
            var dialog = new UnsavedChangesDialog(viewModel.GetNoteChangeDetails());
            dialog.Owner = Window.GetWindow(this);
            // ShowDialog blocks until the dialog closes; any result other than true leaves the
            // modal open with its edits intact.
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case ViewModels.Base.SaveAction.Save:
                        // Whether the modal actually closes after saving is up to SaveNoteCommand;
                        // this method only triggers it.
                        viewModel.SaveNoteCommand.Execute(null);
                        break;
                    case ViewModels.Base.SaveAction.Discard:
                        viewModel.CancelNoteEditCommand.Execute(null);
                        break;
                    // Cancel -> hiçbir şey yapma
                }
            }
            // Dialog kapatılmadıysa hiçbir şey yapma
        }
        else
        {
            // With no unsaved changes there is nothing to confirm, so the edit is cancelled
            // directly.
            viewModel.CancelNoteEditCommand.Execute(null);
        }
    }

    /// <summary>
    /// İletişim düzenleme modunu kapatmayı dener. Kaydedilmemiş değişiklik varsa onay sorar.
    /// </summary>
    private void TryCloseCommunicationModal(CustomerNotesViewModel viewModel)
    {
        // Follows the same steps as TryCloseNoteModal, but uses the communication change check,
        // change details, save command and cancel command.
        if (viewModel.HasUnsavedCommunicationChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetCommunicationChangeDetails());
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case ViewModels.Base.SaveAction.Save:
                        viewModel.SaveCommunicationCommand.Execute(null);
                        break;
                    case ViewModels.Base.SaveAction.Discard:
                        viewModel.CancelCommunicationEditCommand.Execute(null);
                        break;
                    // Cancel -> hiçbir şey yapma
                }
            }
            // Dialog kapatılmadıysa hiçbir şey yapma
        }
        else
        {
            viewModel.CancelCommunicationEditCommand.Execute(null);
        }
    }
}
