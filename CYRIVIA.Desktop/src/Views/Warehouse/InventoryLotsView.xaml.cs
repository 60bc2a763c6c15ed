/*
 * Code-behind for the inventory lot list that wires the view model's export request to a grid
 * export and triggers the first data load when the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class InventoryLotsView : UserControl
{
    public InventoryLotsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model before attaching to the new one keeps a replaced view
        // model from still driving this view's export.
        if (e.OldValue is InventoryLotsViewModel oldVm) oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is InventoryLotsViewModel newVm) newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() => DataGridExcelExporter.Export(ProductSummariesGrid, "Stok_Lotlari", "Liste");

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF raises Loaded each time the control rejoins the visual tree, so this flag keeps
        // repeat visits from reloading the data.
        if (DataContext is InventoryLotsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
