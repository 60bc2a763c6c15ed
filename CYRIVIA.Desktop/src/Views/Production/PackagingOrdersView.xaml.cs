/*
 * Code-behind for a grid view of packaging orders that serves as the view side of requests raised
 * by its view model. When the DataContext changes, it moves its handlers for two view-model events
 * from the old view model to the new one. One event exports the grid, and the other scrolls the
 * selected row into view. On load, it runs the view model's load command once if data is not yet
 * initialized, then scrolls to the selection. A header button opens a checkable menu for showing
 * or hiding columns, and at least one column stays visible.
 */
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class PackagingOrdersView : UserControl
    {
        public PackagingOrdersView()
        {
            InitializeComponent();
            // The DataContext can be set or replaced after construction, so event wiring is done
            // here rather than once in the constructor.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old view model first means a replaced view model can no longer
            // drive this control.
            if (e.OldValue is PackagingOrdersViewModel oldVm)
            {
                oldVm.ExportToExcelRequested -= OnExportExcel;
                oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
            }
            if (e.NewValue is PackagingOrdersViewModel vm)
            {
                vm.ExportToExcelRequested += OnExportExcel;
                vm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
            }
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(PackagingOrdersGrid, "PaketlemeEmirleri");
        }

        private void SeciliSatiriGorunurYap()
        {
            // Requests that arrive before load are dropped here; UserControl_Loaded calls this
            // method again once the control is ready.
            if (!IsLoaded) return;
            // Queuing at Loaded priority lets pending layout and binding work finish first, so the
            // grid's SelectedItem already reflects the view model's selection.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // The control may have unloaded between queuing and running, so the check is
                // repeated.
                if (!IsLoaded) return;
                if (PackagingOrdersGrid.SelectedItem == null) return;
                PackagingOrdersGrid.ScrollIntoView(PackagingOrdersGrid.SelectedItem);
            });
        }

        /// <summary>
        /// A right-click selects the row under the pointer, so anything opened by that click sees
        /// this row as the selection.
        /// </summary>
        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
                row.IsSelected = true;
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // The menu is rebuilt on each click so that every check mark matches the columns'
            // current visibility.
            var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var col in PackagingOrdersGrid.Columns)
            {
                var header = col.Header?.ToString();
                // Columns without a text header are left out, so they cannot be hidden from this
                // menu.
                if (string.IsNullOrWhiteSpace(header)) continue;
                // Tag holds the column for the click handler. StaysOpenOnClick lets several
                // columns be toggled while the menu stays open.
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
            if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn col) return;
            // IsChecked has already flipped when Click fires. If the item is now unchecked and at
            // most one visible column is counted, this item was the last visible one, so its check
            // is restored. For example, with two of three columns collapsed, the count is 1 and
            // the uncheck is undone.
            if (!menuItem.IsChecked && PackagingOrdersGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
            {
                menuItem.IsChecked = true;
                return;
            }
            col.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Awaiting the load before scrolling lets the selected row exist in the grid when
        /// SeciliSatiriGorunurYap runs.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PackagingOrdersViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);

            SeciliSatiriGorunurYap();
        }
    }
}
