/*
 * Connects the sales order list view model's UI requests to the orders grid: Excel export and
 * scrolling the selected row into view. Both handlers are moved from the old view model to the new
 * one whenever the DataContext changes. A right-click selects the clicked row first. The column
 * chooser builds a checkable menu over the grid's columns and never lets the last visible column
 * be hidden. Loading runs the load command the first time and a refresh on later loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class SalesOrdersView : UserControl
{
    public SalesOrdersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model first keeps a discarded view model from exporting or
        // scrolling this grid.
        if (e.OldValue is SalesOrdersViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is SalesOrdersViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
            newVm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    private void SeciliSatiriGorunurYap()
    {
        // Deferred to Loaded priority so the grid has laid out rows for the new selection before
        // scrolling; it does nothing if the control is no longer loaded or no row is selected.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!IsLoaded || OrdersGrid.SelectedItem == null) return;
            OrdersGrid.ScrollIntoView(OrdersGrid.SelectedItem);
        }));
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(OrdersGrid, "Siparişler", sheetName: "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Moving the selection on preview right-click makes row-level menus target the row under
        // the pointer.
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
        }
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;

        // A new menu is built on every click, so each checkmark reflects the column's visibility
        // at that moment; columns with blank headers are skipped.
        var contextMenu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        foreach (var col in OrdersGrid.Columns)
        {
            var header = col.Header?.ToString();
            if (string.IsNullOrWhiteSpace(header)) continue;

            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = col
            };
            // The column is kept in Tag for the click handler, and StaysOpenOnClick keeps the menu
            // open for several toggles.
            item.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(item);
        }

        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        // En az 1 sütun görünür kalmalı
        if (!menuItem.IsChecked)
        {
            // The unchecked column still counts as visible here, so a count of 1 means hiding it
            // would leave no columns; the checkmark is put back instead.
            var visibleCount = OrdersGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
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
        if (DataContext is not SalesOrdersViewModel vm) return;

        // The first load executes the load command, and later loads, such as coming back to this
        // view, call the refresh method instead.
        if (!vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
        else
            await vm.GeriDonusTazeleAsync();
    }
}
