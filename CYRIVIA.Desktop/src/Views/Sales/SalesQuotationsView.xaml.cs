/*
 * Connects the sales quotation list view model's Excel export request to the quotations grid,
 * moving that single subscription to the new view model when the DataContext changes. A
 * right-click selects the clicked row. The column chooser lists the grid's columns as checkable
 * items and keeps at least one column visible. Data loads only on the first load of an
 * uninitialized view model; later loads do not refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class SalesQuotationsView : UserControl
{
    public SalesQuotationsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is detached so its export request no longer reaches this grid.
        if (e.OldValue is SalesQuotationsViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is SalesQuotationsViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(QuotationsGrid, "Teklifler", sheetName: "Liste");
    }

    /// <summary>
    /// Selecting on preview right-click makes any row menu apply to the row under the pointer.
    /// </summary>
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

        // The menu is recreated per click so checkmarks match current visibility; columns with a
        // blank header never appear in it.
        var contextMenu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        foreach (var col in QuotationsGrid.Columns)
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
            // Tag links each item to its column, and StaysOpenOnClick allows toggling several
            // columns in one opening.
            item.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(item);
        }

        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        if (!menuItem.IsChecked)
        {
            // When unchecking, the target column is still visible, so a count of 1 means it is the
            // last; the checkmark is restored and nothing is hidden.
            var visibleCount = QuotationsGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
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
        // Unlike the order and invoice lists, nothing runs once the data is initialized, so
        // returning to this view shows the data already held.
        if (DataContext is SalesQuotationsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
