using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class InventoryTransactionsView : UserControl
{
    public InventoryTransactionsView()
    {
        InitializeComponent();
    }

    /// <summary>Loads the list on the first visit; a return from a sub page refreshes through OnNavigatedBack.</summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is InventoryTransactionsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
