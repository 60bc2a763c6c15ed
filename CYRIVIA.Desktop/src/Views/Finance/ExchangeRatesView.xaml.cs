/*
 * Code-behind that loads the exchange rates data on first load, then sets IsDataInitialized so
 * later loads skip it.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class ExchangeRatesView : UserControl
{
    public ExchangeRatesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExchangeRatesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataAsync();
            // Set only after the load completes, so a thrown load leaves it false.
            vm.IsDataInitialized = true;
        }
    }
}
