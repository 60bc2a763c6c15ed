/*
 * Code-behind for the revenue-cost match findings grid. The view model's export request is wired
 * to an Excel export of the grid and rewired whenever DataContext changes; data loads once on
 * first Loaded, and a double-click on a real row opens its source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class RevenueCostMatchView : UserControl
{
    public RevenueCostMatchView()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model first avoids duplicate or stale export calls after
        // DataContext is replaced.
        if (e.OldValue is RevenueCostMatchViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is RevenueCostMatchViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(FindingsGrid, "Gelir-Maliyet Eşleşmesi", "Liste");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // IsDataInitialized keeps repeated Loaded events from reloading data.
        if (this.DataContext is RevenueCostMatchViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void FindingsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource as System.Windows.DependencyObject;
        // Resolves the row under the click; clicks outside any row give null and nothing opens.
        var clickedRow = originalSource == null
            ? null
            : System.Windows.Controls.ItemsControl.ContainerFromElement(FindingsGrid, originalSource) as System.Windows.Controls.DataGridRow;
        if (clickedRow == null) return;
        if (this.DataContext is RevenueCostMatchViewModel vm) vm.OpenSourceCommand.Execute(null);
    }
}
