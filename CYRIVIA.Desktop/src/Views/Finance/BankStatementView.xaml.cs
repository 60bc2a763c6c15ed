/*
 * Code-behind for the bank statement grid, which connects view model export requests to an Excel
 * export of the grid. It also runs an account filter popup and a column chooser menu. Export works
 * only while the view model is the DataContext, because subscriptions follow DataContext changes.
 * Loading runs once, until the view model reports it is initialized. The column chooser builds a
 * new menu on each click from the current columns, and each menu item holds its column in Tag.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class BankStatementView : UserControl
    {
        public BankStatementView()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The handler unsubscribes from the old view model and subscribes to the new one. A
        /// replaced view model therefore no longer triggers exports from this control.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BankStatementViewModel oldVm)
            {
                oldVm.ExportToExcelRequested -= OnExportExcel;
            }

            if (e.NewValue is BankStatementViewModel vm)
            {
                vm.ExportToExcelRequested += OnExportExcel;
            }
        }

        private void OnExportExcel()
        {
            // The grid itself is exported, not the view model's data.
            DataGridExcelExporter.Export(this.StatementGrid, "Banka_Ekstresi");
        }

        private void AccountFilterToggle_Click(object sender, RoutedEventArgs e)
        {
            AccountFilterPopup.IsOpen = !AccountFilterPopup.IsOpen;
        }

        private void AccountFilterPopup_Opened(object sender, System.EventArgs e)
        {
            // Focus is queued on the dispatcher so it runs after the Opened handling finishes.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                AccountSearchTextBox.Focus();
            }));
        }

        private void AccountApply_Click(object sender, RoutedEventArgs e)
        {
            AccountFilterPopup.IsOpen = false;
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                row.IsSelected = true;
            }
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element) return;

            var contextMenu = new ContextMenu
            {
                PlacementTarget = element,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            // The menu is built fresh on each click, so its check marks match the current column
            // visibility.
            foreach (var column in StatementGrid.Columns)
            {
                var headerText = column.Header?.ToString();
                // Columns with an empty or whitespace header get no menu entry, so they cannot be
                // toggled from here.
                if (string.IsNullOrWhiteSpace(headerText)) continue;

                var menuItem = new MenuItem
                {
                    Header = headerText,
                    IsCheckable = true,
                    IsChecked = column.Visibility == Visibility.Visible,
                    StaysOpenOnClick = true,
                    Tag = column
                };
                // StaysOpenOnClick lets the user toggle several columns without reopening the
                // menu.
                menuItem.Click += ColumnMenuItem_Click;
                contextMenu.Items.Add(menuItem);
            }

            contextMenu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // IsCheckable flips IsChecked before Click is raised, so IsChecked here is already the
            // new requested state.
            if (sender is MenuItem menuItem && menuItem.Tag is DataGridColumn column)
            {
                if (!menuItem.IsChecked)
                {
                    // Visible columns are counted before this one is hidden, so the target column
                    // still counts.
                    var visibleCount = StatementGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
                    // This keeps at least one column shown. For example, with one visible column
                    // the count is 1, so the check is restored and the column stays visible.
                    if (visibleCount <= 1)
                    {
                        menuItem.IsChecked = true;
                        return;
                    }
                }
                column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Loading is skipped once the view model reports it is initialized, because Loaded can
        /// fire again.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is BankStatementViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null!);
            }
        }
    }
}
