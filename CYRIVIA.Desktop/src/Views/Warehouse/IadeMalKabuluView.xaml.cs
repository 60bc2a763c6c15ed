/*
 * Code-behind whose Loaded handler starts LoadAsync only when the DataContext is an
 * IadeMalKabuluViewModel that is not yet initialized.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class IadeMalKabuluView : UserControl
{
    public IadeMalKabuluView()
    {
        InitializeComponent();
    }

    /// <summary>Loads the list on the first visit.</summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is IadeMalKabuluViewModel vm && !vm.IsDataInitialized)
            await vm.LoadAsync();
    }
}
