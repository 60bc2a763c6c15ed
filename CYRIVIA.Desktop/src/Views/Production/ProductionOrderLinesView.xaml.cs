/*
 * Code-behind for the lines of one production order. On every Loaded it loads them again for the
 * view model's ProductionOrder by Id, with no once-only flag.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production;

public partial class ProductionOrderLinesView : UserControl
{
    public ProductionOrderLinesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductionOrderLinesViewModel vm && vm.ProductionOrder != null)
            await vm.LoadForOrderAsync(vm.ProductionOrder.Id);
    }
}
