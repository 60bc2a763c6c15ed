/*
 * Wires the sales report screen: SalesReportsViewModel asks for an Excel export through an event,
 * and the view answers by exporting its ReportGrid with DataGridExcelExporter.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

public partial class SalesReportsView : UserControl
{
    public SalesReportsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // The old value is checked first, so switching between two sales view models never leaves
        // both subscribed.
        if (e.OldValue is SalesReportsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is SalesReportsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() =>
        DataGridExcelExporter.Export(ReportGrid, "SatisRaporu", "Satış Raporu");

    private async void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is SalesReportsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
