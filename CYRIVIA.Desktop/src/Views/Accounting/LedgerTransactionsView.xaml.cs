/*
 * Code-behind for the transactions grid. It exports the grid to Excel on the view model's request,
 * loads data once on first Loaded, selects a row on right-click, and builds a column-chooser menu
 * that shows or hides columns. The export handler follows DataContext changes, so only the current
 * view model can trigger an export.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class LedgerTransactionsView : UserControl
{
    public LedgerTransactionsView()
    {
        InitializeComponent();
        // Subscribing here catches every later DataContext assignment, including the first one.
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the replaced view model keeps it from firing exports into this view.
        if (e.OldValue is LedgerTransactionsViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is LedgerTransactionsViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(LedgerTxGrid, "Muhasebe_Fisleri", "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            // Selecting on right-click makes actions bound to the selection target the row under
            // the mouse, not the previous selection.
            row.IsSelected = true;
        }
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement chooser) return;

        var menu = new ContextMenu
        {
            PlacementTarget = chooser,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (var col in LedgerTxGrid.Columns)
        {
            var header = col.Header?.ToString();
            // Columns without header text are skipped and never appear in the chooser.
            if (string.IsNullOrWhiteSpace(header)) continue;

            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = col
            };
            // StaysOpenOnClick lets several columns be toggled in one opening; Tag hands the
            // column to the click handler.
            menuItem.Click += ColumnMenuItem_Click;
            menu.Items.Add(menuItem);
        }

        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not DataGridColumn col) return;

        // IsChecked has already flipped when Click runs, so false here means the user is hiding
        // this column.
        if (!menuItem.IsChecked)
        {
            var visibleCount = LedgerTxGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
            // At least one column must stay visible: with one visible column, visibleCount is 1,
            // so the uncheck is undone and visibility is left alone.
            if (visibleCount <= 1) { menuItem.IsChecked = true; return; }
        }

        col.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is LedgerTransactionsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
