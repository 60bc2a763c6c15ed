/*
 * Carries out UI-only requests raised by the sales invoice list view model, which are exporting
 * the grid to Excel and scrolling the selected row into view. When the DataContext changes, both
 * event subscriptions move from the old view model to the new one. A right-click selects the row
 * under the pointer. A column chooser menu turns columns on and off while keeping at least one
 * visible. On load, the view model's data is initialized the first time and refreshed on later
 * loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class SalesInvoicesView : UserControl
{
    public SalesInvoicesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching before attaching means a replaced view model no longer calls into this view
        // and no handler is attached twice.
        if (e.OldValue is SalesInvoicesViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is SalesInvoicesViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
            newVm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(InvoicesGrid, "Faturalar", sheetName: "Liste");
    }

    private void SeciliSatiriGorunurYap()
    {
        // Queued at Loaded priority so the scroll runs after pending layout and binding work; the
        // check skips it if the control was unloaded or nothing is selected by then.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!IsLoaded || InvoicesGrid.SelectedItem == null) return;
            InvoicesGrid.ScrollIntoView(InvoicesGrid.SelectedItem);
        }));
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            // Selecting on preview right-click makes any row context menu act on the clicked row
            // rather than the earlier selection.
            row.IsSelected = true;
        }
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;

        // The menu is rebuilt on each click so its checkmarks match current column visibility;
        // columns whose header is blank are left out.
        var contextMenu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        foreach (var col in InvoicesGrid.Columns)
        {
            var header = col.Header?.ToString();
            if (string.IsNullOrWhiteSpace(header)) continue;

            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = col
            };
            // Each item carries its column in Tag, and StaysOpenOnClick lets several columns be
            // toggled without reopening the menu.
            item.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(item);
        }

        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        // On uncheck the column is still visible, so a visible count of 1 means it is the last
        // one; the checkmark is restored and the column stays.
        if (!menuItem.IsChecked)
        {
            var visibleCount = ((DataGrid)InvoicesGrid).Columns.Count(c => c.Visibility == Visibility.Visible);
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
        if (DataContext is not SalesInvoicesViewModel vm) return;

        // The first load fetches the data, and later loads, such as returning to this view,
        // refresh it instead.
        if (!vm.IsDataInitialized)
            await vm.InitializeAsync();
        else
            await vm.GeriDonusTazeleAsync();
    }
}
