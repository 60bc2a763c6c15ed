/*
 * Connects a production lines grid to whichever ProductionLinesViewModel is its DataContext. When
 * the view model raises ExportToExcelRequested, the view exports LinesGrid. A column chooser menu,
 * rebuilt on every click, shows or hides grid columns, and Loaded starts the first data load.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class ProductionLinesView : UserControl
    {
        public ProductionLinesView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model stops its export requests from reaching this view
            // and drops its reference to this view.
            if (e.OldValue is ProductionLinesViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;

            if (e.NewValue is ProductionLinesViewModel newVm)
                newVm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(LinesGrid, "ÜretimHatları", "Liste", null, null);
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A preview event runs before the row's own mouse handling, so a right-click first
            // selects the row it lands on.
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

            foreach (DataGridColumn col in LinesGrid.Columns)
            {
                var header = col.Header?.ToString();
                // Columns with an empty or whitespace header get no menu entry, so they cannot be
                // hidden from this menu.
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

            // A checkable MenuItem has already flipped IsChecked when Click fires, so false here
            // means the user is hiding this column. With 3 visible columns the count is 3, so the
            // column collapses. If it is the last visible one, the count is 1, the tick is put
            // back and nothing changes.
            if (!mi.IsChecked)
            {
                var visibleCount = LinesGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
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
            // Loaded can fire again when the view is shown again, and IsDataInitialized keeps that
            // from reloading.
            if (DataContext is ProductionLinesViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
