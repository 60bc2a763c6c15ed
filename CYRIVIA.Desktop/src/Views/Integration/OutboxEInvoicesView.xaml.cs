/*
 * Loads the outbox e-invoice data on the first Loaded event only.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

public partial class OutboxEInvoicesView : UserControl
{
    public OutboxEInvoicesView()
    {
        InitializeComponent();
    }
    
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is OutboxEInvoicesViewModel vm)
        {
            // Sadece ilk açılışta veri yükle, geri gelindiğinde tekrar yükleme.
            if (!vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
                // This is set only after the await finishes, so a Loaded event that arrives
                // mid-load still sees false and starts another load.
                vm.IsDataInitialized = true;
            }
        }
    }
}
