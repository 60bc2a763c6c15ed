/*
 * Code-behind for the supplier list. It scrolls the grid's selected row into view when the view
 * model asks and again after the view loads. DataContextChanged moves the SatiriGorunurYapIstendi
 * subscription from the old view model to the new one. The handler defers the scroll through the
 * dispatcher so the selection binding has settled first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CYRIVIA.Desktop.ViewModels.Supplier;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SuppliersViewModel oldViewModel)
        {
            // Detaching keeps a replaced view model from scrolling this view.
            oldViewModel.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }

        if (e.NewValue is SuppliersViewModel newViewModel)
        {
            newViewModel.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    private void SeciliSatiriGorunurYap()
    {
        // Komut bittiginde XAML’in SelectedItem baglamasi calismis olabilir; yine de
        // ScrollIntoView gecikme ile de olabildigince verirsek hizli listede daha guvenli olur.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // This check runs when the callback fires, so it skips a view that has been unloaded
            // in the meantime or an empty selection.
            if (!IsLoaded || TedarikcilerGrid.SelectedItem is null) return;
            TedarikcilerGrid.ScrollIntoView(TedarikcilerGrid.SelectedItem);
        }));
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // ✅ PERFORMANS: Veri henuz yuklenmemisse LoadDataCommand cagir
        if (DataContext is SuppliersViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
        // This is called even when data was already loaded, so returning to the view shows the
        // kept selection.
        SeciliSatiriGorunurYap();
    }
}
