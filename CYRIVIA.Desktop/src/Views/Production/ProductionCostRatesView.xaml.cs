/*
 * Code-behind for the cost rates grid. It forwards the view model's export request to RatesGrid,
 * selects rows on right-click, and loads data on the first Loaded event.
 */
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class ProductionCostRatesView : UserControl
    {
        public ProductionCostRatesView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ProductionCostRatesViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;
            if (e.NewValue is ProductionCostRatesViewModel vm)
                vm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(RatesGrid, "UretimMaliyetKatsayilari");
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
                row.IsSelected = true;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductionCostRatesViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
                // The view sets the flag itself after the load completes, so later Loaded events
                // skip loading. If LoadDataAsync throws, the flag stays false and the next load
                // tries again.
                vm.IsDataInitialized = true;
            }
        }
    }
}
