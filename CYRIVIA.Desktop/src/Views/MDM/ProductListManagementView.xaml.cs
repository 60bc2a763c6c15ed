/*
 * On first load, marks ProductListManagementViewModel initialized and runs its load command.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class ProductListManagementView : UserControl
{
    public ProductListManagementView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductListManagementViewModel vm && !vm.IsDataInitialized)
        {
            // The flag is set before awaiting, so a Loaded event during the load does not start a
            // second one.
            vm.IsDataInitialized = true;
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
