using System;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer;

/// <summary>
/// Cariler View - Code-behind
/// </summary>
public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
        // DataContext set edildiğinde event bağla
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhook the old view model so its event no longer holds this view.
        if (e.OldValue is CustomersViewModel oldVm)
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;

        if (e.NewValue is CustomersViewModel newVm)
            newVm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
    }

    /// <summary>
    /// DataGrid'in seçili satırını görünür yapar.
    /// </summary>
    private void SeciliSatiriGorunurYap()
    {
        // Layout güncellenmesini bekletmek için Loaded öncelikle çağrılıyor
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (IsLoaded && AnaGrid.SelectedItem != null)
                AnaGrid.ScrollIntoView(AnaGrid.SelectedItem);
        }));
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // ViewModel'den DataContext'i al
        if (DataContext is not CustomersViewModel viewModel)
            return;

        // Read before the condition so the flag is consumed on every load. Inside the || it would
        // be skipped when data is not yet initialised.
        bool donusTazelemesiVar = viewModel.GeriDonusTazelemesiniTuket();

        // Reloads unless data already exists and a return refresh was consumed.
        if (!viewModel.IsDataInitialized || !donusTazelemesiVar)
            await viewModel.LoadDataCommand.ExecuteAsync(null);

        // Önceden seçili olan satırı göster
        SeciliSatiriGorunurYap();
    }
}
