using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class StockCountScanView : UserControl
{
    public StockCountScanView()
    {
        InitializeComponent();
    }

    /// <summary>First visit: loads the count (StockCountId 0 shows the warehouse selection for a new count).</summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StockCountScanViewModel vm && !vm.IsDataInitialized)
            await vm.InitializeAsync(vm.StockCountId);
    }
}
