/*
 * Code-behind for the WorkCentersGrid data grid that keeps an export subscription in step with
 * DataContext, loads data once, selects rows on right-click and offers a column chooser menu. The
 * chooser builds a fresh menu of checkable items per click, each tagged with its column, and
 * ColumnMenuItem_Click maps the check state onto column visibility while keeping at least one
 * column visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.Production;

public partial class WorkCentersView : UserControl
{
    public WorkCentersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model first stops an earlier DataContext from still triggering
        // exports through this view.
        if (e.OldValue is WorkCentersViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is WorkCentersViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(WorkCentersGrid, "İş Merkezleri", "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
            row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button) return;
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var column in WorkCentersGrid.Columns)
        {
            var header = column.Header?.ToString();
            // Columns without a text header get no menu item and cannot be toggled here.
            if (string.IsNullOrWhiteSpace(header)) continue;
            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column
            };
            menuItem.Click += ColumnMenuItem_Click;
            menu.Items.Add(menuItem);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not DataGridColumn column) return;
        // IsChecked has already flipped when Click fires, so the count still includes this column:
        // with 2 visible, unchecking one hides it; with 1 visible, the check is restored and
        // nothing hides.
        if (!item.IsChecked && WorkCentersGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
        {
            item.IsChecked = true;
            return;
        }
        column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is WorkCentersViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
