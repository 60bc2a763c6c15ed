/*
 * Code-behind for the dispatch preparation screen that, once loaded, asks its view model to load
 * data unless the view model reports it already has.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse;

public partial class DispatchPreparationView : UserControl
{
    public DispatchPreparationView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DispatchPreparationViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }
}
