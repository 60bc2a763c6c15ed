/*
 * On load, calls ExternalSystemsViewModel.LoadDataAsync unless IsDataInitialized is already set;
 * this view never sets that flag itself.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

public partial class ExternalSystemsView : UserControl
{
    public ExternalSystemsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExternalSystemsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }
}
