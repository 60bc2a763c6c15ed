/*
 * On load, runs EDeliveryNotesViewModel's load command once and marks the view model initialized
 * only after the command finishes, so later Loaded events skip it.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

public partial class EDeliveryNotesView : UserControl
{
    public EDeliveryNotesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Yalnız ilk açılışta yükler; geri gelindiğinde liste korunur.
        if (DataContext is EDeliveryNotesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
            vm.IsDataInitialized = true;
        }
    }
}
