/*
 * Code-behind for the sub-ledger reconciliation findings grid. It exports the grid to Excel when
 * the view model raises its request, keeping that subscription on the current DataContext only,
 * loads data once on first Loaded, and opens the source of a double-clicked row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class SubLedgerReconciliationView : UserControl
{
    public SubLedgerReconciliationView()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old subscription is removed before the new one is added, so the replaced view model
        // no longer drives exports.
        if (e.OldValue is SubLedgerReconciliationViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is SubLedgerReconciliationViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(FindingsGrid, "Alt Defter Mutabakatı", "Liste");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loading is skipped once the view model reports its data initialized, so returning to the
        // view keeps existing data.
        if (this.DataContext is SubLedgerReconciliationViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void FindingsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource as System.Windows.DependencyObject;
        // ContainerFromElement maps the clicked element to its DataGridRow; a null result means
        // the click missed every row, so the command does not run.
        var clickedRow = originalSource == null
            ? null
            : System.Windows.Controls.ItemsControl.ContainerFromElement(FindingsGrid, originalSource) as System.Windows.Controls.DataGridRow;
        if (clickedRow == null) return;
        if (this.DataContext is SubLedgerReconciliationViewModel vm) vm.OpenSourceCommand.Execute(null);
    }
}
