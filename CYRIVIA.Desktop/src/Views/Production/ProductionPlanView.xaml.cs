/*
 * Code-behind for the production plan view. The first Loaded with a ProductionPlanViewModel runs
 * LoadDataCommand, and IsDataInitialized stops later Loaded events from reloading.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production;

public partial class ProductionPlanView : UserControl
{
    public ProductionPlanView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductionPlanViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
