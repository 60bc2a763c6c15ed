/*
 * Code-behind for the inventory report: it handles the view model's ExportToExcelRequested by
 * passing ReportGrid to DataGridExcelExporter, and it starts the data load on Loaded.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

public partial class InventoryReportsView : UserControl
{
    public InventoryReportsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is InventoryReportsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        // The handler moves with the DataContext, so only the current view model can trigger an
        // export from this grid.
        if (e.NewValue is InventoryReportsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() =>
        DataGridExcelExporter.Export(ReportGrid, "StokRaporu", "Stok Raporu");

    private async void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is InventoryReportsViewModel vm && !vm.IsDataInitialized)
        await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
