/*
 * Code-behind for the production groups grid. Each time the DataContext changes, it moves its
 * export handler to the new view model, so the view model's ExportToExcelRequested event exports
 * GroupsGrid. Right-clicking selects the row under the pointer. A header button builds a checkable
 * column menu on demand, which keeps at least one column visible. On load, the load command runs
 * only if the view model reports that its data is not yet initialized.
 */
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class ProductionGroupsView : UserControl
    {
        public ProductionGroupsView()
        {
            InitializeComponent();
            // The handler is attached here because the DataContext may arrive or change after
            // construction.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old view model keeps it from triggering exports on this grid after
            // it is replaced.
            if (e.OldValue is ProductionGroupsViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;
            if (e.NewValue is ProductionGroupsViewModel vm)
                vm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(GroupsGrid, "Üretim Grupları");
        }

        /// <summary>
        /// This selects the right-clicked row so that actions started by that click apply to it
        /// rather than to an earlier selection.
        /// </summary>
        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
                row.IsSelected = true;
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // The menu is rebuilt on every click, so its check marks follow current column
            // visibility.
            var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var col in GroupsGrid.Columns)
            {
                var header = col.Header?.ToString();
                // Columns without a text header get no menu item and so cannot be hidden here.
                if (string.IsNullOrWhiteSpace(header)) continue;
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
            // By the time Click fires, IsChecked has already changed. An uncheck that would leave
            // no visible column is reversed, for example when only this column is still visible
            // and the count is 1.
            if (!menuItem.IsChecked && GroupsGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
            {
                menuItem.IsChecked = true;
                return;
            }
            col.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Loading runs only while IsDataInitialized is false, so returning to this view does not
        /// repeat the load.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductionGroupsViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
