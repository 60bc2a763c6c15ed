/*
 * Connects a production orders grid to whichever ProductionOrdersViewModel is its DataContext,
 * answering two of its events. ExportToExcelRequested exports OrdersGrid, and
 * SatiriGorunurYapIstendi scrolls the selected row into view. The scroll is deferred through the
 * Dispatcher, and Loaded repeats it after the first load. Right-click selection and the column
 * chooser work the same way as in the lines and routings views.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.Production;

public partial class ProductionOrdersView : UserControl
{
    public ProductionOrdersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Both handlers come off the old view model together, so it no longer holds this view
        // through either event.
        if (e.OldValue is ProductionOrdersViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is ProductionOrdersViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
            newVm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    private void SeciliSatiriGorunurYap()
    {
        // Before the view is loaded there is nothing to scroll, and Loaded calls this method
        // itself once data is in.
        if (!IsLoaded)
            return;

        // Background priority runs the scroll after pending binding and layout work, so the
        // selected item already has its place in the grid.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
        {
            // The view can unload between queuing and running, so the loaded state is checked
            // again.
            if (!IsLoaded)
                return;
            if (OrdersGrid.SelectedItem == null)
                return;
            OrdersGrid.ScrollIntoView(OrdersGrid.SelectedItem);
        }));
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(OrdersGrid, "UretimEmirleri", "Liste", null, null);
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
            row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe)
            return;

        var menu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (DataGridColumn col in OrdersGrid.Columns)
        {
            var header = col.Header?.ToString();
            if (string.IsNullOrWhiteSpace(header))
                continue;

            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = col
            };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not DataGridColumn col)
            return;

        if (!mi.IsChecked)
        {
            // IsChecked is already false here for a column being hidden. If it is the only visible
            // column (count 1), the tick is restored and the column stays visible.
            var visibleCount = OrdersGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
            if (visibleCount <= 1)
            {
                mi.IsChecked = true;
                return;
            }
        }

        col.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProductionOrdersViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
        // Runs even when no load was needed, so returning to the view scrolls to the current
        // selection.
        SeciliSatiriGorunurYap();
    }
}
