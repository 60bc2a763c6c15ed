/*
 * Code-behind for the bill-of-materials list. It turns two view-model events into an Excel export
 * of the grid and a deferred scroll to the selected row, and moves those subscriptions whenever
 * the DataContext changes. A column chooser lets the user hide columns but never the last visible
 * one. On load, data is fetched only if the view model is not yet initialized, and then the
 * selection is scrolled into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production;

/// <summary>
/// Bill of Materials — Reçeteler (BOM) liste ekranı.
/// </summary>
public partial class BillOfMaterialsView : UserControl
{
    public BillOfMaterialsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moves both handlers from the old view model to the new one, so a replaced view model no
    /// longer drives this view.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is BillOfMaterialsViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is BillOfMaterialsViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
            newVm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    /// <summary>
    /// ViewModel istediğinde (SatiriGorunurYapIstendi) DataGrid'deki seçili reçete
    /// görünür alana kaydırılır.
    /// </summary>
    private void SeciliSatiriGorunurYap()
    {
        if (!IsLoaded) return;
        // Runs at Loaded priority so the grid has finished layout and selection before scrolling.
        // The load check is repeated because the control can unload before the callback runs.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (!IsLoaded) return; // defans
            if (BOMGrid.SelectedItem == null) return;
            BOMGrid.ScrollIntoView(BOMGrid.SelectedItem);
        });
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(BOMGrid, "Reçeteler", "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row) row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var menu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        foreach (var col in BOMGrid.Columns)
        {
            string? hdr = col.Header?.ToString();
            if (string.IsNullOrWhiteSpace(hdr)) continue;
            var item = new MenuItem { Header = hdr, IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible, StaysOpenOnClick = true, Tag = col };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not DataGridColumn col) return;
        // Unchecking is refused when at most one column is visible, and the check mark is restored
        // so the menu matches the grid. For example, with one visible column left, unchecking it
        // re-checks the item and the column stays shown.
        if (!mi.IsChecked && BOMGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
        {
            mi.IsChecked = true;
            return;
        }
        col.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Skipped when the view model is already initialized, so returning to the view keeps its
        // state instead of reloading.
        if (DataContext is BillOfMaterialsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);

        // Yükleme sonrası seçili satırı da görünür alana kaydır
        SeciliSatiriGorunurYap();
    }
}
