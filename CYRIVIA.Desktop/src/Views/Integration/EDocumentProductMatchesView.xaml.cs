/*
 * On load, calls EDocumentProductMatchesViewModel.LoadDataAsync unless IsDataInitialized is
 * already set; this view never sets that flag itself.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

public partial class EDocumentProductMatchesView : UserControl
{
    public EDocumentProductMatchesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is EDocumentProductMatchesViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }
}
