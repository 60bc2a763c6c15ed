/*
 * Code-behind for the income statement screen, which connects the view model's Excel export
 * request to StatementGrid and starts the initial load. As DataContext changes, the handler is
 * removed from the outgoing view model and added to the incoming one.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

/// <summary>
/// "Gelir Tablosu (Income Statement)" ekranı.
/// </summary>
public partial class IncomeStatementView : UserControl
{
    public IncomeStatementView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is IncomeStatementViewModel oldVm)
        {
            // Detaching first means at most one subscription per view model from this view.
            oldVm.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is IncomeStatementViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        // Export reads from the StatementGrid control, not from the view model's data.
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(StatementGrid, "Gelir Tablosu");
    }

    /// <summary>
    /// Sayfa yüklendiğinde gelir tablosunu otomatik yükle.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loads only when the view model has not been initialized yet.
        if (DataContext is IncomeStatementViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

}
