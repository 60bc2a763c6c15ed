/*
 * Code-behind for the VAT summary. It follows DataContext changes to attach its export handler. On
 * an export request it writes two grids as separate exports, and on Loaded it runs the first data
 * load.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class VatSummaryView : UserControl
{
    public VatSummaryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is VatSummaryViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is VatSummaryViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        // Two exporter calls in sequence, one per grid, each with its own names and no subtitle or
        // totals.
        DataGridExcelExporter.Export(DocumentGrid, "KDV_Evrak_Turu_Analizi", "Evrak Türü", null, null);
        DataGridExcelExporter.Export(AccountGrid, "KDV_Muhasebe_Analiz", "Muhasebe Analiz", null, null);
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is VatSummaryViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
