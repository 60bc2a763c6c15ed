/*
 * Code-behind for the sub-ledger grid. It follows DataContext changes to attach its Excel export
 * handler to the view model's request event, and it selects a row on right-click. A column chooser
 * menu shows or hides grid columns. On Loaded it runs the view model's load command unless data is
 * already initialized.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class SubLedgerReportView : UserControl
{
    public SubLedgerReportView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops it from exporting this view's grid after the
        // DataContext moves on.
        if (e.OldValue is SubLedgerReportViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is SubLedgerReportViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        // Exports the grid as currently shown, with fixed names and no subtitle or totals.
        DataGridExcelExporter.Export(SubLedgerGrid, "Muavin", "Liste", null, null);
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting the row on right-click makes a context menu opened there act on the clicked
        // row.
        if (sender is DataGridRow row)
            row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor) return;

        // The menu is rebuilt on every click, so its check marks match the columns' current
        // visibility.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var column in SubLedgerGrid.Columns)
        {
            var header = column.Header?.ToString();
            // Columns without header text are left out, so they can't be toggled from this menu.
            if (string.IsNullOrWhiteSpace(header)) continue;

            // StaysOpenOnClick allows several toggles in one opening. Tag carries the column to
            // the click handler.
            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column,
            };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not DataGridColumn column) return;

        // En az bir sütun görünür kalmalı.
        if (!item.IsChecked && SubLedgerGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
        {
            item.IsChecked = true;
            return;
        }
        column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the view is re-shown; the flag limits loading to the first
        // time.
        if (DataContext is SubLedgerReportViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
