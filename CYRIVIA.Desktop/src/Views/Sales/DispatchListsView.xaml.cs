/*
 * Code-behind that connects a dispatch list grid to a DispatchListsViewModel. Each time the
 * DataContext changes, it moves the subscriptions to the view model's export and
 * scroll-to-selection events. On Loaded it runs the initial load command once, and on every later
 * Loaded it calls GeriDonusTazeleAsync instead. The rest is grid handling: right-click selects a
 * row, a button builds a column visibility menu, and double-click opens details.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.Sales
{
    public partial class DispatchListsView : UserControl
    {
        public DispatchListsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The old view model is unsubscribed before the new one is subscribed, so a replaced view
        /// model no longer holds this view or fires export and scroll requests into it.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is DispatchListsViewModel old)
            {
                old.ExportToExcelRequested -= OnExportExcel;
                old.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
            }
            if (e.NewValue is DispatchListsViewModel vm)
            {
                vm.ExportToExcelRequested += OnExportExcel;
                vm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
            }
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(DispatchListsGrid, "Cikis_Listeleri", "Liste", null, null);
        }

        private void SeciliSatiriGorunurYap()
        {
            // Posting at Loaded priority lets pending layout run first, so a selection just set by
            // the view model has a row to scroll to. The IsLoaded check drops the request if the
            // view was unloaded in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                if (!IsLoaded || DispatchListsGrid.SelectedItem == null) return;
                DispatchListsGrid.ScrollIntoView(DispatchListsGrid.SelectedItem);
            }));
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Makes the row under the pointer the selection before any other right-click handling
            // runs.
            if (sender is DataGridRow row) row.IsSelected = true;
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement ele) return;
            // The menu is built again on every click, so its check marks match the current column
            // visibility. Columns with a blank header are left out and cannot be toggled here.
            var menu = new ContextMenu { PlacementTarget = ele, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

            foreach (var col in DispatchListsGrid.Columns)
            {
                var header = col.Header?.ToString();
                if (string.IsNullOrWhiteSpace(header)) continue;

                // StaysOpenOnClick lets several columns be toggled in one visit, and Tag carries
                // the column to ColumnMenuItem_Click.
                var mi = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = col.Visibility == Visibility.Visible,
                    StaysOpenOnClick = true,
                    Tag = col
                };
                mi.Click += ColumnMenuItem_Click;
                menu.Items.Add(mi);
            }
            menu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not DataGridColumn column) return;
            // Unchecking the only visible column re-checks the item and returns, so at least one
            // column always stays visible.
            if (!mi.IsChecked && ((DataGrid)DispatchListsGrid).Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
            { mi.IsChecked = true; return; }
            column.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// IsDataInitialized lives on the view model, so when this view is loaded again with the
        /// same view model it refreshes instead of repeating the full load.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not DispatchListsViewModel vm) return;
            
            // İlk yükleme
            if (!vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
                // The flag is set only after the command finishes. If the load throws, the flag
                // stays false and the next Loaded tries the full load again.
                vm.IsDataInitialized = true;
            }
            // Geri dönüş
            else
            {
                await vm.GeriDonusTazeleAsync();
            }
        }
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) 
        {
            // A double-click with nothing selected does nothing.
            if (DataContext is DispatchListsViewModel vm && vm.SelectedItem != null) 
            {
                vm.ShowDetailCommand.Execute(null);
            }
        }
    }
}
