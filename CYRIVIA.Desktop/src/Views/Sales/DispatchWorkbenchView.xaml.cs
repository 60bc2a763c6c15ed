/*
 * Code-behind that sizes two grid columns from the view-model flags IsKalemlerPaneliAcik and
 * IsSagPanelAcik. It reapplies a column whenever that flag raises PropertyChanged, and it
 * reapplies both when the DataContext changes or the control loads. A closed column drops to a
 * fixed 36-pixel width with its splitter disabled, and the width the user had while it was open is
 * remembered and restored when it reopens. Loaded also calls LoadDataAsync when PoolOrders is
 * empty and the view model is not in edit mode.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class DispatchWorkbenchView : UserControl
{
    // Sevkiyat sipariş listesinin ve siparişe giriş formunun hangi genişlikte
    // açıldığı tümüyle bu görünüm tarafından yapılan kullanıcı ayarı olduğu için
    // ViewModel'in onlarla ilgisi yoktur.
    private const double KapaliKolonGenisligi = 36d;
    /// <summary>
    /// These minimums apply only while a column is open. Closing sets MinWidth to 0, because a 390
    /// or 300 minimum would otherwise stop the column from shrinking to 36.
    /// </summary>
    private const double AcikKolonMinGenisligi = 390d;
    private const double AcikSagPanelMinGenisligi = 300d;

    private DispatchWorkbenchViewModel? _vm;
    /// <summary>
    /// These are restore values for reopening. They start as defaults and are overwritten with the
    /// current width each time a panel closes.
    /// </summary>
    private GridLength _kalemlerAcikGenislik = new GridLength(1.15, GridUnitType.Star);
    private GridLength _sagPanelAcikGenislik = new GridLength(360d);

    public DispatchWorkbenchView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The null check avoids a second subscription when OnDataContextChanged has already set
        // _vm.
        if (_vm is null && DataContext is DispatchWorkbenchViewModel vm)
        {
            _vm = vm;
            _vm.PropertyChanged += VmPropertyChanged;
        }

        KalemlerKolonunuUygula();
        SagPanelKolonunuUygula();

        // Havuz boşsa ve düzenleme modunda değilsek verileri yükle.
        if (DataContext is DispatchWorkbenchViewModel liveVm &&
            liveVm.PoolOrders.Count == 0 &&
            !liveVm.IsEditMode)
        {
            // The empty-pool check keeps a repeated Loaded from reloading existing data, and no
            // load runs in edit mode.
            await liveVm.LoadDataAsync();
        }
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right-click on a row that is already selected leaves the current selection unchanged.
        // Focus moves keyboard focus to the clicked row.
        if (sender is DataGridRow row && !row.IsSelected)
        {
            row.IsSelected = true;
            row.Focus();
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is DispatchWorkbenchViewModel oldVm)
        {
            oldVm.PropertyChanged -= VmPropertyChanged;
        }

        // If the new DataContext is not this view model type, _vm becomes null and both apply
        // methods do nothing.
        _vm = e.NewValue as DispatchWorkbenchViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += VmPropertyChanged;
            KalemlerKolonunuUygula();
            SagPanelKolonunuUygula();
        }
    }

    private void VmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DispatchWorkbenchViewModel.IsKalemlerPaneliAcik))
        {
            KalemlerKolonunuUygula();
        }
        else if (e.PropertyName == nameof(DispatchWorkbenchViewModel.IsSagPanelAcik))
        {
            SagPanelKolonunuUygula();
        }
    }

    private void KalemlerKolonunuUygula()
    {
        if (_vm is null) return;

        if (_vm.IsKalemlerPaneliAcik)
        {
            KalemlerKolonu.MinWidth = AcikKolonMinGenisligi;
            KalemlerKolonu.Width = _kalemlerAcikGenislik;
            SolSplitter.IsEnabled = true;
            return;
        }

        // Kapatmadan önce kullanıcının açıkken ayarladığı genişliği sakla.
        if (KalemlerKolonu.Width.IsStar || KalemlerKolonu.Width.Value > KapaliKolonGenisligi)
        {
            _kalemlerAcikGenislik = KalemlerKolonu.Width;
        }

        KalemlerKolonu.MinWidth = 0;
        KalemlerKolonu.Width = new GridLength(KapaliKolonGenisligi);
        // Disabling the splitter keeps a closed column from being dragged wider.
        SolSplitter.IsEnabled = false;
    }

    private void SagPanelKolonunuUygula()
    {
        if (_vm is null) return;

        if (_vm.IsSagPanelAcik)
        {
            SagPanelKolonu.MinWidth = AcikSagPanelMinGenisligi;
            SagPanelKolonu.Width = _sagPanelAcikGenislik;
            SagPanelSplitter.IsEnabled = true;
            return;
        }

        // Same rule as the items column, so reopening restores 360 pixels or the last width
        // dragged while the panel was open.
        if (SagPanelKolonu.Width.IsStar || SagPanelKolonu.Width.Value > KapaliKolonGenisligi)
        {
            _sagPanelAcikGenislik = SagPanelKolonu.Width;
        }

        SagPanelKolonu.MinWidth = 0;
        SagPanelKolonu.Width = new GridLength(KapaliKolonGenisligi);
        SagPanelSplitter.IsEnabled = false;
    }
}
