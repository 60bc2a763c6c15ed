/*
 * Code-behind for the data reset screen that asks its view model to load data once, on the first
 * Loaded event where the data is not yet initialized.
 */
using System.Windows;
using System.Windows.Controls;

using CYRIVIA.Desktop.ViewModels.SysAdmin;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class DataResetView : UserControl
{
    public DataResetView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DataResetViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
