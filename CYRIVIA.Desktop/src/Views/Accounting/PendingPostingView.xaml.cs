/*
 * Code-behind for a findings grid that exports it to Excel when the view model asks, loads data
 * once on first Loaded, and opens a row's source on double-click. The export handler is moved from
 * the old view model to the new one whenever DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class PendingPostingView : UserControl
{
    public PendingPostingView()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PendingPostingViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is PendingPostingViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(FindingsGrid, "Bekleyen Belgeler", "Liste");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is PendingPostingViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void FindingsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Sadece gerçek satıra çift tıklandığında çalış — başlığa / boş alana değil
        var originalSource = e.OriginalSource as System.Windows.DependencyObject;
        // ContainerFromElement walks up from the clicked element to its item container in the
        // grid; for headers, empty space or non-row containers the result is null and the handler
        // exits.
        var clickedRow = originalSource == null
            ? null
            : System.Windows.Controls.ItemsControl.ContainerFromElement(FindingsGrid, originalSource) as System.Windows.Controls.DataGridRow;
        if (clickedRow == null) return;

        if (this.DataContext is PendingPostingViewModel vm)
        {
            // The command gets no parameter, so which item opens depends on state held by the view
            // model.
            vm.OpenSourceCommand.Execute(null);
        }
    }
}
