/*
 * Loads the outbox e-despatch data on the first Loaded event. It then sets the initialized flag so
 * that later Loaded events skip the load.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

public partial class OutboxEDespatchesView : UserControl
{
    public OutboxEDespatchesView()
    {
        InitializeComponent();
    }
    
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is OutboxEDespatchesViewModel vm)
        {
            if (!vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
                vm.IsDataInitialized = true;
            }
        }
    }
}
