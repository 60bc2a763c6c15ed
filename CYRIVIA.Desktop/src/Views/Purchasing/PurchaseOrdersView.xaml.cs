/*
 * Code-behind for a purchase order list that connects its view model to PurchaseOrdersGrid.
 * DataContext changes move the export and scroll-to-selection handlers to the new view model. On
 * Loaded it runs LoadDataCommand once if the view model is not yet initialized, then scrolls the
 * selected row into view. A column chooser menu built on each click shows or hides columns and
 * refuses to hide the last visible one.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class PurchaseOrdersView : UserControl
{
    public PurchaseOrdersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// ExportToExcelRequested ve SatiriGorunurYapIstendi event subscription'lari.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model keeps it from still exporting or scrolling this view.
        if (e.OldValue is PurchaseOrdersViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is PurchaseOrdersViewModel vm)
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
        // Queued at Loaded priority so binding and layout finish before the scroll; skipped if
        // unloaded or nothing is selected.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!IsLoaded || PurchaseOrdersGrid.SelectedItem == null) return;
            PurchaseOrdersGrid.ScrollIntoView(PurchaseOrdersGrid.SelectedItem);
        }));
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(PurchaseOrdersGrid, "Satin_Alma_Siparisleri",
            "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            // Right-button preview selection makes selection-based commands target the row under
            // the pointer.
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

        // Bottom placement opens the menu under the button that was clicked.
        var contextMenu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        // DataGrid icerisindeki tum gercek sutunlar icin menu ogesi olustur
        foreach (var column in PurchaseOrdersGrid.Columns)
        {
            // Bos header'li template sutunlari atla
            var header = column.Header?.ToString();
            if (string.IsNullOrWhiteSpace(header)) continue;

            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column
            };
            // The menu is rebuilt on every click, so each item's check mark reflects current
            // column visibility.
            menuItem.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(menuItem);
        }

        // Opening the menu in code needs no ContextMenu property on the button.
        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        // En az 1 sutun gorunsun
        if (!menuItem.IsChecked)
        {
            // IsChecked is already flipped by the click; with 1 visible column the uncheck is
            // reverted, with 4 one column is hidden and 3 remain.
            var visibleCount = PurchaseOrdersGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
            if (visibleCount <= 1)
            {
                menuItem.IsChecked = true; // Geri al - en az 1 sutun kalmali
                return;
            }
        }

        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PurchaseOrdersViewModel vm && !vm.IsDataInitialized)
        {
            // Awaited so the scroll below sees the loaded rows and selection.
            await vm.LoadDataCommand.ExecuteAsync(null);
        }

        SeciliSatiriGorunurYap();
    }
}
