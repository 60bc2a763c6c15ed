/*
 * Code-behind for warehouse locations that runs the view model's LoadDataCommand with a null
 * parameter the first time the control loads with an uninitialized WarehouseLocationsViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class WarehouseLocationsView : UserControl
{
    public WarehouseLocationsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WarehouseLocationsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
