/*
 * Connects a routings grid to whichever RoutingsViewModel is its DataContext.
 * ExportToExcelRequested exports RoutingsGrid, a column chooser rebuilt on each click hides or
 * shows columns, and Loaded starts the first load by awaiting LoadDataAsync directly rather than
 * through a command.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class RoutingsView : UserControl
    {
        public RoutingsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model stops its export requests from reaching this view
            // and drops its reference to this view.
            if (e.OldValue is RoutingsViewModel old)
                old.ExportToExcelRequested -= OnExportExcel;

            if (e.NewValue is RoutingsViewModel newVm)
                newVm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(RoutingsGrid, "UretimRotalari", "Liste", null, null);
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A preview event runs before the row's own mouse handling, so a right-click first
            // selects the row under the pointer.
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

            foreach (DataGridColumn col in RoutingsGrid.Columns)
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
                // Each item carries its column in Tag, so the shared click handler needs no lookup
                // by header.
                item.Click += ColumnMenuItem_Click;
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not DataGridColumn col)
                return;

            // The menu item has already toggled before Click, so unchecked means hiding. With 2
            // visible columns the count is 2, so this column collapses and 1 remains. Unticking
            // that last one gives a count of 1, so the tick is restored and the grid never ends up
            // with no visible columns.
            if (!mi.IsChecked)
            {
                var visibleCount = RoutingsGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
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
            // Skipped once IsDataInitialized is true, so Loaded events after the first do not
            // reload.
            if (DataContext is RoutingsViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataAsync();
        }
    }
}
