/*
 * Manages keyboard entry and column reordering for a grid of branch rows by product columns, where
 * each cell has a box and a pallet TextBox told apart by Tag ("koli", "palet"). Enter pushes the
 * typed value to its binding and moves focus by finding the row container, then its nested column
 * ItemsControl, then the tagged TextBox, while Space copies from the row above. A header press
 * records _colDragStart, MouseMove starts a drag past the system threshold, and Drop hands both
 * column indices to the view model's MoveColumn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class BranchBulkOrderView : UserControl
{
    // Kolon başlığı ile drag-drop yeniden sıralama durumu
    private Point? _colDragStart;

    public BranchBulkOrderView()
    {
        InitializeComponent();
    }

    // Enter / Boşluk ile koli ↔ palet ↔ aşağı satır arasında hızlı geçiş
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Space) return;

        // The sender must be a TextBox bound to a BranchOrderCell, whose row and column indices
        // drive both copying and navigation.
        if (e.OriginalSource is not TextBox tb) return;
        if (tb.DataContext is not BranchOrderCell cell) return;

        var vm = DataContext as BranchBulkOrderViewModel;
        if (vm is null) return;

        var tag = tb.Tag as string; // "koli" veya "palet"

        // Space never types into the box: the value is copied from the row above, then the text is
        // reselected so the next keystroke overwrites it.
        if (e.Key == Key.Space)
        {
            // Boşluk: Bir üst satırdan aynı kolona kopyala
            vm.CopyFromPreviousRow(cell.RowIndex, cell.ColumnIndex);
            tb.SelectAll();
            e.Handled = true;
            return;
        }

        // Değeri kaynağa gönder (hücreyi hemen hesaplasın)
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        var row = cell.RowIndex;
        var col = cell.ColumnIndex;

        // Enter from a pallet box stays on the same row and moves to that row's box field.
        if (tag == "palet")
        {
            // Enter, palet alanından geçerse: aynı satırda KOLİ alanına odakla
            FocusCellBox(row, col, "koli");
        }
        else
        {
            // From a box field Enter moves down one row in the same column; on the last row focus
            // stays where it is but the key is still marked handled.
            if (row + 1 < vm.BranchRows.Count)
            {
                // Bir alt satırın aynı kolonuna odakla — palet varsa PALET, yoksa KOLİ alanından devam
                var targetTag = cell.HasPallet ? "palet" : "koli";
                // The target field follows HasPallet of the current cell, not of the cell below.
                FocusCellBox(row + 1, col, targetTag);
            }
        }

        e.Handled = true;
    }

    // Belirtilen satır + kolon hücresindeki, verilen Tag'li TextBox'a odakla ve seç
    private void FocusCellBox(int rowIdx, int colIdx, string tag)
    {
        // Posted at Background priority so the lookup runs after higher-priority dispatcher work
        // such as layout and rendering.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // A missing container or TextBox ends the move quietly, and the catch swallows
                // exceptions, so a failed move leaves focus unchanged.
                if (RowsItems.ItemContainerGenerator.ContainerFromIndex(rowIdx)
                    is not FrameworkElement rowElement)
                    return;

                if (FindVisualChild<ItemsControl>(rowElement)?.ItemContainerGenerator
                        .ContainerFromIndex(colIdx) is not FrameworkElement cellElement)
                    return;

                var textBox = FindTextBoxByTag(cellElement, tag);
                if (textBox is null) return;

                textBox.BringIntoView();
                textBox.Focus();
                textBox.SelectAll();
            }
            catch
            {
                // Geçiş başarısız olursa sessizce geç
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    // ── Kolon sıralama: kolon başlığını sürükle & bırak ─────────
    private void ColumnHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Başlık içindeki butonlarda sürükleme/sıralama başlatma
        if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null)
        {
            // A press on a button inside the header cancels any pending drag so that button still
            // works.
            _colDragStart = null;
            return;
        }
        _colDragStart = e.GetPosition(null);
    }

    private void ColumnHeader_MouseMove(object sender, MouseEventArgs e)
    {
        if (_colDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(null);
        // A drag begins only once movement reaches the system minimum on either axis, so ordinary
        // clicks never start one.
        if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is not FrameworkElement fe || fe.DataContext is not BranchOrderProductColumn col)
            return;
        // No reorder is offered while the view model is committing or when there are fewer than
        // two columns.
        if (DataContext is not BranchBulkOrderViewModel vm || vm.IsCommitting || vm.ProductColumns.Count < 2)
            return;

        // Cleared before DoDragDrop, which blocks until the drop ends, so one press cannot start a
        // second drag.
        _colDragStart = null;
        DragDrop.DoDragDrop(fe, new DataObject(typeof(BranchOrderProductColumn), col), DragDropEffects.Move);
    }

    private void ColumnHeader_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(BranchOrderProductColumn))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void ColumnHeader_DragEnter(object sender, DragEventArgs e)
    {
        // Bırakma hedefini vurgula (basit görsel geri bildirim)
        if (sender is Border b && e.Data.GetDataPresent(typeof(BranchOrderProductColumn)))
            b.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
    }

    private void ColumnHeader_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border b)
            b.Background = Brushes.Transparent;
    }

    private void ColumnHeader_Drop(object sender, DragEventArgs e)
    {
        // The highlight is cleared first so it goes away even when the drop is then rejected.
        if (sender is Border b)
            b.Background = Brushes.Transparent;

        if (DataContext is not BranchBulkOrderViewModel vm) return;
        if (!e.Data.GetDataPresent(typeof(BranchOrderProductColumn))) return;

        var source = (BranchOrderProductColumn)e.Data.GetData(typeof(BranchOrderProductColumn))!;
        if ((sender as FrameworkElement)?.DataContext is not BranchOrderProductColumn target) return;
        if (source is null || target is null || ReferenceEquals(source, target)) return;

        // Indices are read at drop time; for example, dragging the column at index 3 onto the one
        // at index 1 calls MoveColumn(3, 1), while a column no longer in the list gives -1 and
        // cancels the move.
        int from = vm.ProductColumns.IndexOf(source);
        int to = vm.ProductColumns.IndexOf(target);
        if (from < 0 || to < 0) return;

        vm.MoveColumn(from, to);
        e.Handled = true;
    }

    // ── Visual tree yardımcıları ─────────────────────────────────
    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        var current = start;
        while (current is not null)
        {
            if (current is T found) return found;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first pre-order search: each child is tested before its own descendants, and the
        // first match in that order wins.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            var deeper = FindVisualChild<T>(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    // Verilen bir Tag değerine sahip ilk TextBox'u alt-ağaçta
    // derin arama ile bulur.
    private static TextBox? FindTextBoxByTag(DependencyObject parent, string tag)
    {
        // Same search order as FindVisualChild; a Tag that is not a string never matches.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox tb && tb.Tag as string == tag) return tb;
            var found = FindTextBoxByTag(child, tag);
            if (found is not null) return found;
        }
        return null;
    }
}
