/*
 * Lets FinanceReportsViewModel ask for an Excel export of ReportGrid without a reference to the
 * view by raising ExportToExcelRequested, which this control handles; the subscription follows
 * whichever view model is the DataContext.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

public partial class FinanceReportsView : UserControl
{
    public FinanceReportsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the previous view model keeps it from holding this view alive and
        // from triggering exports here.
        if (e.OldValue is FinanceReportsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is FinanceReportsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() =>
        DataGridExcelExporter.Export(ReportGrid, "FinansRaporu", "Finans Raporu");

    private async void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is FinanceReportsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
