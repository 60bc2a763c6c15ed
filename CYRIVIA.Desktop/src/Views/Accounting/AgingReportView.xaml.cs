/*
 * Code-behind for the receivables aging screen, which hooks the view model's Excel export request
 * to AgingGrid and starts loading on first Loaded. The event subscription moves along with
 * DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

/// <summary>
/// "Cari Yaşlandırma" ekranı.
/// </summary>
public partial class AgingReportView : UserControl
{
    public AgingReportView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AgingReportViewModel oldVm)
        {
            // Unsubscribing keeps an earlier view model from exporting this view's grid.
            oldVm.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is AgingReportViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(AgingGrid, "Cari Yaşlandırma");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Skipped when the view model already reports data, so reattaching the view does not
        // reload it.
        if (DataContext is AgingReportViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
