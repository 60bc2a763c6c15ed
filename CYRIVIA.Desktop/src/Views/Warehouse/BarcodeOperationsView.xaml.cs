/*
 * On load, calls BarcodeOperationsViewModel.LoadDataAsync unless IsDataInitialized is already
 * true; this view never sets that flag itself.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class BarcodeOperationsView : UserControl
{
    public BarcodeOperationsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BarcodeOperationsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }
}
