/*
 * Code-behind for a cash statement grid view. It keeps the view subscribed to the current view
 * model's Excel export request, so it can hand its own grid to the exporter. It builds a column
 * chooser menu on demand, and that menu never lets the last visible column be hidden. On first
 * load it also asks the view model to load its data.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class CashStatementView : UserControl
    {
        public CashStatementView()
        {
            InitializeComponent();
            // The subscription follows DataContext changes. The handler detaches from the previous
            // view model, so a replaced view model no longer triggers this view's export.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Önceki VM event'ini temizle
            if (e.OldValue is CashStatementViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;

            // Yeni VM event'ine abone ol
            if (e.NewValue is CashStatementViewModel newVm)
                newVm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            // The view model raises only a parameterless event, so the grid control, which lives
            // in the view, is passed here along with two fixed name strings.
            Helpers.DataGridExcelExporter.Export(StatementGrid, "Kasa_Ekstresi", "Liste");
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;

            // A new menu is built on every click, so each item's check mark matches the column's
            // current visibility.
            var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

            foreach (var col in StatementGrid.Columns)
            {
                string? header = col.Header?.ToString();
                // Columns with a null, empty or whitespace header get no menu item and cannot be
                // toggled here.
                if (string.IsNullOrWhiteSpace(header)) continue;

                // StaysOpenOnClick lets several columns be toggled in one opening, and Tag carries
                // the column back to ColumnMenuItem_Click.
                var menuItem = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = col.Visibility == Visibility.Visible,
                    StaysOpenOnClick = true,
                    Tag = col
                };

                menuItem.Click += ColumnMenuItem_Click;
                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not DataGridColumn column) return;

            // A checkable item has already flipped IsChecked by the time Click fires, so false
            // here means the user is hiding this column.
            if (!mi.IsChecked)
            {
                int visibleCount = StatementGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
                // If this column is the only visible one (count 1), the check is restored and
                // nothing is collapsed. For example, with 3 columns and 2 already collapsed,
                // unchecking the third is undone, so at least one column always stays visible.
                if (visibleCount <= 1)
                {
                    mi.IsChecked = true;
                    return;
                }
            }

            column.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, so
            // IsDataInitialized keeps the load from repeating.
            if (DataContext is CashStatementViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }
    }
}
