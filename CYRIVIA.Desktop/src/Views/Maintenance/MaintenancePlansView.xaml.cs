/*
 * On load, runs MaintenancePlansViewModel's load command unless IsDataInitialized is already true;
 * this view never sets that flag itself.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Maintenance;

namespace CYRIVIA.Desktop.Views.Maintenance;

public partial class MaintenancePlansView : UserControl
{
    public MaintenancePlansView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MaintenancePlansViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
