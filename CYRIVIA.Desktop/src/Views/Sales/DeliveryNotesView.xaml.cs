/*
 * Runs the first load of the delivery-note list and exports DeliveryNotesGrid to Excel whenever
 * the view model raises ExportToExcelRequested. It also selects rows on right-click and builds a
 * pop-up menu for showing or hiding grid columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

/// <summary>İrsaliye listesi ekranı.</summary>
public partial class DeliveryNotesView : UserControl
{
    public DeliveryNotesView()
    {
        InitializeComponent();
        // The export handler follows the data context, so it is wired whenever a view model is
        // assigned.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the previous view model stops it from exporting this grid, and
        // re-setting the context never adds a second handler.
        if (e.OldValue is DeliveryNotesViewModel oldVm) oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is DeliveryNotesViewModel newVm) newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel() => DataGridExcelExporter.Export(DeliveryNotesGrid, "Irsaliyeler", sheetName: "Liste");

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-click selects the row first, so a context menu acts on the row under the cursor.
        if (sender is DataGridRow row) row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var col in DeliveryNotesGrid.Columns)
        {
            var header = col.Header?.ToString();
            // Columns without header text get no menu entry and cannot be hidden here.
            if (string.IsNullOrWhiteSpace(header)) continue;
            // StaysOpenOnClick lets several columns be toggled before the menu closes.
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = col.Visibility == Visibility.Visible, StaysOpenOnClick = true, Tag = col };
            item.Click += (_, _) =>
            {
                // One column always stays visible.
                if (!item.IsChecked && ((DataGrid)DeliveryNotesGrid).Columns.Count(c => c.Visibility == Visibility.Visible) <= 1) { item.IsChecked = true; return; }
                col.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Loads only while IsDataInitialized is false; this view never sets the flag itself.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeliveryNotesViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
