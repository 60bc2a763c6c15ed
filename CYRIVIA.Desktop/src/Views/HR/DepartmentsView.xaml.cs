/*
 * Code-behind for the departments view, which edits a department in a modal overlay. Pressing
 * Enter while editing, or clicking the overlay outside the card, goes through TryCloseModal.
 * TryCloseModal asks about unsaved changes before saving, discarding or leaving the modal open.
 * Data loads on Loaded only while the view model's initialized flag is false. Excel export
 * requests from the current DataContext are forwarded to the exporter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Departmanlar View - modal düzen.
/// </summary>
public partial class DepartmentsView : UserControl
{
    public DepartmentsView()
    {
        InitializeComponent();

        // DataContext değiştiğinde event'leri re-bind et
        DataContextChanged += OnExportDataContextChanged;
    }
    
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DepartmentsViewModel vm)
        {
            if (!vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
            }
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is handled only while editing; otherwise the key is left unhandled so other
            // controls still receive it.
            if (DataContext is DepartmentsViewModel vm && vm.IsEditing)
            {
                TryCloseModal(vm);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Source equals sender only when the overlay itself was hit rather than a child element,
        // so clicks inside the card do not close the modal.
        if (e.Source == sender)
        {
            if (DataContext is DepartmentsViewModel vm)
            {
                TryCloseModal(vm);
            }
        }
    }
    
    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Stop propagation to overlay so clicking inside the card doesn't trigger TryCloseModal
        e.Handled = true;
    }

    /// <summary>
    /// Because this is async void, callers return before a Save finishes. Discard and the
    /// no-changes path both end editing through CancelEditCommand.
    /// </summary>
    private async void TryCloseModal(DepartmentsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var changes = viewModel.GetChangeDetails();
            var dialog = new CYRIVIA.Desktop.Views.Dialogs.UnsavedChangesDialog(changes) { Owner = Window.GetWindow(this) };
            // ShowDialog blocks until the dialog closes, so SaveResult is read only after the user
            // has chosen.
            dialog.ShowDialog();

            switch (dialog.SaveResult)
            {
                case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
                case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Cancel:
                    // Do nothing, keep modal open
                    break;
            }
        }
        else
        {
            viewModel.CancelEditCommand.Execute(null);
        }
    }

    private void OnExportDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from old ViewModel
        if (e.OldValue is DepartmentsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;

        // Subscribe to new ViewModel
        if (e.NewValue is DepartmentsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    /// <summary>
    /// ViewModel'den çağrılan export metodu.
    /// Export grid'i DataGridExcelExporter ile dışa aktarır.
    /// </summary>
    private void OnExportExcel()
    {
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(ExportGrid, "Departmanlar", "Departmanlar");
    }
}
