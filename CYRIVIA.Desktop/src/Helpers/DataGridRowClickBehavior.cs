using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Application-wide DataGrid row clicks: a click anywhere on a row, also on a button or check box
/// inside a cell, makes that row the selected row, so the row's commands act on the row clicked.
/// </summary>
public static class DataGridRowClickBehavior
{
    private static bool _registered;

    /// <summary>Registers the class handler once for every DataGridRow.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(DataGridRow), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnRowPreviewMouseLeftButtonDown));
    }

    private static void OnRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.IsSelected) return;
        // With Ctrl or Shift the grid's own multi-selection decides.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        var grid = ItemsControl.ItemsControlFromItemContainer(row) as DataGrid;
        if (grid == null || grid.SelectionUnit == DataGridSelectionUnit.Cell) return;
        if (grid.SelectionMode == DataGridSelectionMode.Extended) grid.SelectedItems.Clear();
        row.IsSelected = true;
    }
}
