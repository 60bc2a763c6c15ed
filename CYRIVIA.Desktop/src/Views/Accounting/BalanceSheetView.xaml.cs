/*
 * Code-behind for the balance sheet screen, which forwards the view model's export request to
 * StatementGrid and triggers the first load. The export event is attached to each new view model
 * and detached from the previous one whenever DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

/// <summary>
/// "Bilanço (Balance Sheet)" ekranı.
/// </summary>
public partial class BalanceSheetView : UserControl
{
    public BalanceSheetView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is BalanceSheetViewModel oldVm)
        {
            // Without this, a replaced view model would still hold a reference to this view
            // through the handler.
            oldVm.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is BalanceSheetViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        // The export works on the grid itself, so only the columns and rows the grid holds are
        // written.
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(StatementGrid, "Bilanço");
    }

    /// <summary>
    /// Sayfa yüklendiğinde bilançoyu otomatik yükle.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BalanceSheetViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

}
