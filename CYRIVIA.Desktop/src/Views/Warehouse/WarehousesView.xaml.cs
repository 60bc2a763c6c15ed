/*
 * Code-behind for the warehouse list that answers export requests from the current view model by
 * exporting WarehousesGrid and runs the initial load once through LoadDataCommand.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class WarehousesView : UserControl
{
    public WarehousesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is WarehousesViewModel oldVm) oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is WarehousesViewModel newVm) newVm.ExportToExcelRequested += OnExportExcel;
    }

    /// <summary>
    /// The view, not the view model, owns WarehousesGrid, which is why the export is done here in
    /// response to the event.
    /// </summary>
    private void OnExportExcel() => DataGridExcelExporter.Export(WarehousesGrid, "Depolar", "Liste");

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WarehousesViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
