/*
 * Code-behind for the production batches grid. On each DataContext change, it moves its export
 * handler from the old view model's ExportToExcelRequested event to the new one's, so the view
 * model can request an export of BatchesGrid. Right-clicking a row selects it. A header button
 * opens a checkable menu that shows or hides columns but never hides the last visible one. On
 * load, the view model's load command runs only if its data is not yet initialized.
 */
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Production;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class ProductionBatchesView : UserControl
    {
        public ProductionBatchesView()
        {
            InitializeComponent();
            // Subscribing to DataContextChanged covers a view model that is assigned or swapped
            // after construction.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model stops it from exporting through a control it no
            // longer backs.
            if (e.OldValue is ProductionBatchesViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;
            if (e.NewValue is ProductionBatchesViewModel vm)
                vm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(BatchesGrid, "Uretim_Partileri");
        }

        /// <summary>
        /// The row under a right-click becomes the selected item before anything that click opens
        /// reads the selection.
        /// </summary>
        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
                row.IsSelected = true;
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            // A new menu is built for each click, so its checks always match current column
            // visibility.
            var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var col in BatchesGrid.Columns)
            {
                var header = col.Header?.ToString();
                // Columns whose header is empty or not text are skipped and cannot be toggled
                // here.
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
            // Click fires after IsChecked has toggled. Unchecking while at most one column is
            // visible would leave none visible, so the check is put back and visibility stays
            // unchanged.
            if (!menuItem.IsChecked && BatchesGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
            {
                menuItem.IsChecked = true;
                return;
            }
            col.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The IsDataInitialized check keeps a re-load of the control from running the load command
        /// again.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductionBatchesViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
