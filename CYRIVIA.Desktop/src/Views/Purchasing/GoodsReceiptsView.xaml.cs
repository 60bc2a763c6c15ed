/*
 * Code-behind for a goods receipt list that connects its view model to a DataGrid and a tab
 * control named AnaSekmeler. When DataContext changes, the export and scroll-to-selection handlers
 * move from the old view model to the new one. On Loaded it first copies the view model's stored
 * tab index into AnaSekmeler while SelectionChanged is muted, then loads data once if needed, then
 * scrolls to the selected row. After that, only tab changes made by the user are written back to
 * the view model. A column chooser menu shows or hides grid columns and always keeps at least one
 * visible.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class GoodsReceiptsView : UserControl
{
    // Bayrak, sekme VM'den geri yuklenirken SelectionChanged'in VM'e yazmasini engeller
    private bool _sekmeEsitlemeKapali = false;

    // Bayrak, UserControl_Loaded'ta tamamlanmadan erken gelen tab olaylarini kapisin
    private bool _sekmeEsitlemeHazir = false;

    public GoodsReceiptsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// ExportToExcelRequested ve SatiriGorunurYapIstendi event subscription'lari.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops a replaced model from still driving export or
        // scrolling on this view, and it stops the model's event list from keeping this view
        // alive.
        if (e.OldValue is GoodsReceiptsViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is GoodsReceiptsViewModel vm)
        {
            vm.ExportToExcelRequested += OnExportExcel;
            vm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    /// <summary>
    /// DataGrid'de Dispatcher.BeginInvoke(Loaded) ile secili satiri goster.
    /// </summary>
    private void SeciliSatiriGorunurYap()
    {
        // Queued at Loaded priority so it runs after pending binding and layout work, when
        // SelectedItem and the generated rows match the view model; the IsLoaded check drops the
        // request if the view was unloaded meanwhile.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!IsLoaded || GoodsReceiptsGrid.SelectedItem == null) return;
            GoodsReceiptsGrid.ScrollIntoView(GoodsReceiptsGrid.SelectedItem);
        }));
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(GoodsReceiptsGrid, "Mal_Kabul_Irsaliyeleri",
            "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            // Selecting the row on the preview of a right click makes commands that read the grid
            // selection act on the row under the pointer, not on the previously selected one.
            row.IsSelected = true;
        }
    }

    /// <summary>
    /// Sutun secim menusu acar.
    /// DataGrid icindeki tum sutunlarin goster/gizle menusunu olusturur.
    /// </summary>
    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;

        var contextMenu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (var column in GoodsReceiptsGrid.Columns)
        {
            var header = column.Header?.ToString();
            // Columns whose header is null or whitespace get no menu item, so they cannot be
            // hidden from here.
            if (string.IsNullOrWhiteSpace(header)) continue;

            // StaysOpenOnClick lets several columns be toggled in one opening; Tag carries the
            // column itself so the click handler needs no header lookup.
            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column
            };
            menuItem.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(menuItem);
        }

        // The menu is rebuilt on every click from current column visibility, so its check marks
        // never go stale.
        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        // By the time this runs the click has already flipped IsChecked, so false means a hide
        // request. With 3 visible columns, one is hidden and 2 remain; with 1 visible, the check
        // mark is restored and nothing changes. The count includes headerless columns.
        if (!menuItem.IsChecked)
        {
            var visibleCount = GoodsReceiptsGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
            if (visibleCount <= 1)
            {
                menuItem.IsChecked = true;
                return;
            }
        }

        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Sekme VM'den geri yuklenirken SelectionChanged VM'e geri yazmasin
        _sekmeEsitlemeKapali = true;
        try
        {
            // The range check ignores a stored index such as -1 or one past the last tab, leaving
            // the current tab as it is.
            if (DataContext is GoodsReceiptsViewModel vm &&
                vm.SelectedTabIndex >= 0 && vm.SelectedTabIndex < AnaSekmeler.Items.Count)
            {
                if (AnaSekmeler.SelectedIndex != vm.SelectedTabIndex)
                    AnaSekmeler.SelectedIndex = vm.SelectedTabIndex;
            }
        }
        finally
        {
            // Running this in finally clears the mute even if selecting the tab throws; the ready
            // flag stays set for later Loaded events, so the tab restore repeats each time the
            // control is loaded again.
            _sekmeEsitlemeKapali = false;
            _sekmeEsitlemeHazir = true;
        }

        // UserControl sekme icine geldiginde bir kez yukle
        if (DataContext is GoodsReceiptsViewModel vm2 && !vm2.IsDataInitialized)
        {
            // Awaiting the load means the scroll request below sees the loaded rows and selection;
            // IsDataInitialized stops a reload on every later Loaded.
            await vm2.LoadDataCommand.ExecuteAsync(null);
        }

        SeciliSatiriGorunurYap();
    }

    private void AnaSekmeler_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Loaded tamamlanmadan gelen olaylari yok say
        if (!_sekmeEsitlemeHazir) return;

        // Programatik sekme degisikligini VM'e yansitma
        if (_sekmeEsitlemeKapali) return;

        // Sekme icindeki kontrollerden kabaran SelectionChanged olaylarini yok say
        if (!ReferenceEquals(e.OriginalSource, AnaSekmeler)) return;

        // VM'e bildir
        if (DataContext is GoodsReceiptsViewModel vm)
        {
            // The index is stored first, and the command then receives the same index.
            vm.SelectedTabIndex = AnaSekmeler.SelectedIndex;
            vm.AktifSekmeGorunurOlduCommand.Execute(AnaSekmeler.SelectedIndex);
        }
    }
}
