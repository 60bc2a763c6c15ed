/*
 * Production report view that exports ReportGrid to Excel whenever the current
 * ProductionReportsViewModel raises ExportToExcelRequested, and it triggers the initial load once
 * the control is loaded.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

public partial class ProductionReportsView : UserControl
{
    public ProductionReportsView()
    {
        InitializeComponent();
        // It is subscribed in the constructor so that a DataContext assigned later, or replaced,
        // is picked up by OnDataContextChanged.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ProductionReportsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is ProductionReportsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() =>
        DataGridExcelExporter.Export(ReportGrid, "UretimRaporu", "Liste");

    private async void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ProductionReportsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
