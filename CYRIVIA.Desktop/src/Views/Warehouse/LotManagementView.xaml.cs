/*
 * Code-behind for lot management that turns the view model's ExportToExcelRequested event into an
 * export of LotsGrid and runs LoadDataCommand on the first load.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class LotManagementView : UserControl
{
    public LotManagementView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When DataContext is swapped, the subscription moves to the new view model, so only the
        // current view model triggers the export.
        if (e.OldValue is LotManagementViewModel oldVm) oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is LotManagementViewModel newVm) newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() => DataGridExcelExporter.Export(LotsGrid, "Lot_Yonetimi", "Liste");

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // A missing or differently typed DataContext skips the load silently, and because the
        // handler is async void, an exception from the command surfaces on the UI dispatcher.
        if (DataContext is LotManagementViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
