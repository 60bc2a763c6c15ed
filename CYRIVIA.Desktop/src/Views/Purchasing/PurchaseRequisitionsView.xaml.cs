/*
 * Code-behind for the purchase requisition list. It forwards the view model's export request to an
 * Excel export of the grid and keeps that subscription attached to the current DataContext. A
 * column chooser lists the headed columns as checkable items and keeps at least one column
 * visible. Data is initialized on load only when the view model has not done so yet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

/// <summary>Satınalma Talep listesi code-behind — ViewModel ExportToExcelRequested event subscription.</summary>
public partial class PurchaseRequisitionsView : UserControl
{
    public PurchaseRequisitionsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Unsubscribing the old view model first stops it from triggering exports through this view
    /// after it is replaced.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PurchaseRequisitionsViewModel oldVm) oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is PurchaseRequisitionsViewModel newVm) newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(RequisitionsGrid, "Satinalma_Talepleri", "Liste");
    }

    /// <summary>
    /// Right-click selects the row under the cursor, so that row is the selection when the
    /// right-click menu opens.
    /// </summary>
    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row) row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var menu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        foreach (var col in RequisitionsGrid.Columns)
        {
            string? hdr = col.Header?.ToString();
            // Columns without header text cannot be named in the menu and are left out of it.
            if (string.IsNullOrWhiteSpace(hdr)) continue;
            // StaysOpenOnClick lets several columns be toggled in one opening; Tag carries the
            // column to the click handler.
            var item = new MenuItem { Header = hdr, IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible, StaysOpenOnClick = true, Tag = col };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not DataGridColumn col) return;
        if (!mi.IsChecked && RequisitionsGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
        {
            mi.IsChecked = true;
            return;
        }
        col.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PurchaseRequisitionsViewModel vm && !vm.IsDataInitialized)
            await vm.InitializeAsync();
    }
}
