/*
 * Connects the OEE records grid to its view model: export requests become an Excel export of the
 * grid, right-clicked rows become selected, and a column chooser menu shows or hides columns. The
 * export event is moved to each new DataContext, so only the current view model's requests reach
 * this view. Each chooser menu item keeps its column in Tag, and the click handler will not hide
 * the last visible column. Data loads on Loaded unless the view model is already initialized.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class OEERecordsView : UserControl
    {
        public OEERecordsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the replaced view model stops it from holding on to this view and
            // exporting through it.
            if (e.OldValue is OEERecordsViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;
            if (e.NewValue is OEERecordsViewModel newVm)
                newVm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(OEERecordsGrid, "OEE_Kayitlari");
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // Selects the row under the cursor before the right-click is handled further, so
                // the clicked row becomes the current selection.
                row.IsSelected = true;
            }
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;

            // A new menu is built on every click, so its check marks always reflect the columns'
            // current visibility.
            var contextMenu = new ContextMenu
            {
                PlacementTarget = element,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            foreach (var column in OEERecordsGrid.Columns)
            {
                var headerText = column.Header?.ToString();
                // Columns without a text header are left out of the menu and so cannot be toggled
                // from it.
                if (string.IsNullOrWhiteSpace(headerText)) continue;

                var menuItem = new MenuItem
                {
                    Header = headerText,
                    IsCheckable = true,
                    IsChecked = column.Visibility == Visibility.Visible,
                    StaysOpenOnClick = true,
                    Tag = column
                };
                menuItem.Click += ColumnMenuItem_Click;
                contextMenu.Items.Add(menuItem);
            }

            contextMenu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column)
                return;

            // For a checkable item, IsChecked has already flipped when Click fires, so false here
            // means the user is trying to hide the column.
            if (!menuItem.IsChecked)
            {
                var visibleCount = OEERecordsGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
                // With one visible column left, unchecking it would empty the grid, so the check
                // mark is restored and the column stays visible.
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
            if (DataContext is OEERecordsViewModel vm && !vm.IsDataInitialized)
            {
                // The view model's load command is awaited here, and the flag check avoids
                // repeating the load on later Loaded events.
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }
    }
}
