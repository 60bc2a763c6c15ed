/*
 * Code-behind for an expense voucher line grid that handles Tab/Enter movement and editing by
 * hand. Keyboard moves step between the editable columns, wrapping to the next or previous row.
 * Each move commits the current edit and refreshes the items, then nested dispatcher callbacks
 * start editing and focus the target cell. Cell edit endings push the editor's value to its
 * binding and schedule a commit and refresh, which the shared _isNavigating flag suppresses while
 * a move is in flight.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Media;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CreateExpenseVoucherView : UserControl
{
    /// <summary>
    /// Kept ascending because the find helpers scan it in order and the row wrap uses its first and
    /// last entries; the values are compared with DisplayIndex and also used to index dg.Columns.
    /// </summary>
    private static readonly int[] EditableColumnIndices = { 2, 3, 4 }; // Account, Description, Amount

    public CreateExpenseVoucherView()
    {
        InitializeComponent();
    }

    private void AccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is CreateExpenseVoucherViewModel vm)
        {
            // Deferred at Background priority so EnsureLineEntryRow runs after this handler
            // returns.
            Dispatcher.BeginInvoke(new Action(() => vm.EnsureLineEntryRow()), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// True while a Tab/Enter move is in flight, so the deferred callback in
    /// LinesGrid_CellEditEnding skips its commit and refresh; every exit path of the move resets
    /// it.
    /// </summary>
    private bool _isNavigating;

    private void AccountCombo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only when focus is outside the combo, then focuses the first TextBox found inside
        // it.
        if (sender is ComboBox cb && !cb.IsKeyboardFocusWithin)
        {
            cb.Focus();
            FindVisualChild<TextBox>(cb)?.Focus();
        }
    }

    // =========================================================================
    // DataGrid Events
    // =========================================================================

    private void LinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;

        var element = e.EditingElement;

        if (element != null)
        {
            // Let's explicitly check if it's our Account (ComboBox) or Description/Amount (TextBox)
            var textBox = FindVisualChild<TextBox>(element);
            // A TextBox descendant takes priority; the ComboBox path runs only when none exists.
            // UpdateSource writes the value to the bound property before the deferred commit.
            if (textBox != null)
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                bindingExpression?.UpdateSource();
            }
            else
            {
                var comboBox = FindVisualChild<ComboBox>(element);
                if (comboBox != null)
                {
                    var bindingExpression = comboBox.GetBindingExpression(Selector.SelectedValueProperty);
                    bindingExpression?.UpdateSource();
                }
            }
        }

        // 2. Asynkron olarak işlemi bitir.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs at ContextIdle after the current edit has been processed; skipped during
            // keyboard moves, which do their own commit and refresh.
            if (!_isNavigating)
            {
                var grid = sender as System.Windows.Controls.DataGrid;
                if (grid != null)
                {
                    try
                    {
                        // If this throws InvalidOperationException, one refresh is retried at
                        // ApplicationIdle with any error swallowed.
                        grid.CommitEdit(DataGridEditingUnit.Cell, true);
                        grid.CommitEdit(DataGridEditingUnit.Row, true);
                        grid.Items.Refresh();
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Row not in edit state, just refresh
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { ((System.Windows.Data.CollectionView)((System.Windows.Controls.DataGrid)sender).Items).Refresh(); } catch { }
                        }), DispatcherPriority.ApplicationIdle);
                    }
                }
            }

            if (this.DataContext is CYRIVIA.Desktop.ViewModels.Finance.CreateExpenseVoucherViewModel vm)
            {
                vm.EnsureLineEntryRow();
            }
        }), DispatcherPriority.ContextIdle);
    }


    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Early returns leave the key to the grid's default handling, since e.Handled is only set
        // at the end.
        if (e.Key != Key.Tab && e.Key != Key.Enter) return;

        var dg = sender as System.Windows.Controls.DataGrid;
        if (dg == null) return;
        if (dg.CurrentCell.Column == null) return;

        // Account combo (ilk sütun) — Shift+Tab/Enter ile commit etme.
        // CommitEdit ElementStyle TextBox'ını DataGrid'den siler → SelectedItem kaybolur.
        if (dg.CurrentCell.Column.Header?.ToString() == "GİDER HESABI") return;

        if (e.Key == Key.Enter)
        {
            // Enter on an open ComboBox dropdown is left to the combo.
            if (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen) return;
        }

        bool isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        int currentColIndex = dg.CurrentCell.Column.DisplayIndex;

        int currentRowIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
        if (currentRowIndex < 0) return;

        int nextColIndex;
        int nextRowIndex = currentRowIndex;

        // Example: Tab from column 2 goes to 3; from 4 it wraps to column 2 of the next row;
        // Shift+Tab from 2 wraps to column 4 of the previous row, or does nothing on row 0.
        if (isShift)
        {
            nextColIndex = FindPreviousEditableColumn(currentColIndex);
            if (nextColIndex < 0)
            {
                nextRowIndex = currentRowIndex - 1;
                if (nextRowIndex < 0) return;
                nextColIndex = EditableColumnIndices[EditableColumnIndices.Length - 1];
            }
        }
        else
        {
            nextColIndex = FindNextEditableColumn(currentColIndex);
            if (nextColIndex < 0)
            {
                nextRowIndex = currentRowIndex + 1;
                if (nextRowIndex >= dg.Items.Count)
                {
                    // The count is checked again after EnsureLineEntryRow, and the move is dropped
                    // if no row was added.
                    if (DataContext is CreateExpenseVoucherViewModel vm) { vm.EnsureLineEntryRow(); }
                    if (nextRowIndex >= dg.Items.Count) return;
                }
                nextColIndex = EditableColumnIndices[0];
            }
        }

        // Raised before the commits below, so the deferred callback their CellEditEnding queues
        // finds it set.
        _isNavigating = true;

        dg.CommitEdit(DataGridEditingUnit.Cell, true);
        dg.CommitEdit(DataGridEditingUnit.Row, true);

        int targetRow = nextRowIndex;
        int targetCol = nextColIndex;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                dg.Items.Refresh();

                if (targetRow < dg.Items.Count)
                {
                    var rowItem = dg.Items[targetRow];
                    var targetColumn = dg.Columns[targetCol];

                    // 3. Hedef hücreyi düzenleme moduna al
                    dg.CurrentCell = new DataGridCellInfo(rowItem, targetColumn);
                    dg.SelectedItem = rowItem;
                    dg.ScrollIntoView(rowItem, targetColumn);

                    // BeginEdit is queued at Input priority so it runs after the new current cell
                    // and scroll have been applied.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            dg.BeginEdit();

                            // 4. BeginEdit kuyruğuna girer, TAB durumuna göre fark yaratmaz
                            // Aradan bir render geçmesini sağlayıp odaklama işlemini son defa teyit et
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Skipped if BeginEdit already focused a TextBox or ComboBox;
                                // otherwise a combo editor gets focus on its inner TextBox, or
                                // itself, and a TextBox editor is focused with its text selected.
                                if (!(Keyboard.FocusedElement is TextBox) && !(Keyboard.FocusedElement is ComboBox))
                                {
                                    var cellContent = dg.Columns[targetCol].GetCellContent(dg.Items[targetRow]);
                                    if (cellContent != null)
                                    {
                                        var editCombo = FindVisualChild<ComboBox>(cellContent);
                                        if (editCombo != null)
                                        {
                                            var innerTextBox = FindVisualChild<TextBox>(editCombo);
                                            if (innerTextBox != null) innerTextBox.Focus();
                                            else editCombo.Focus();

                                            _isNavigating = false;
                                            return;
                                        }

                                        var editTextBox = FindVisualChild<TextBox>(cellContent);
                                        if (editTextBox != null)
                                        {
                                            editTextBox.Focus();
                                            editTextBox.SelectAll();
                                        }
                                    }
                                }
                                _isNavigating = false;
                            }), DispatcherPriority.Input);
                        }
                        catch { _isNavigating = false; }
                    }), DispatcherPriority.Input);
                }
                else
                {
                    _isNavigating = false;
                }
            }
            catch { _isNavigating = false; }
        }), DispatcherPriority.ContextIdle);

        // Stops the grid's own Tab/Enter movement so only the scheduled move happens.
        e.Handled = true;
    }

    /// <summary>
    /// First editable index above the given one, or -1; from column 0 it returns 2, from 4 it
    /// returns -1.
    /// </summary>
    private static int FindNextEditableColumn(int currentIndex)
    {
        foreach (int idx in EditableColumnIndices)
        {
            if (idx > currentIndex) return idx;
        }
        return -1;
    }

    /// <summary>
    /// Largest editable index below the given one, or -1 at or before column 2.
    /// </summary>
    private static int FindPreviousEditableColumn(int currentIndex)
    {
        for (int i = EditableColumnIndices.Length - 1; i >= 0; i--)
        {
            if (EditableColumnIndices[i] < currentIndex) return EditableColumnIndices[i];
        }
        return -1;
    }

    /// <summary>
    /// Depth-first search of descendants for the first T; the parent itself is never tested, and
    /// null means no match.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T correctlyTyped) return correctlyTyped;
            var found = FindVisualChild<T>(child);
            if (found != null) return found;
        }
        return null;
    }
}
