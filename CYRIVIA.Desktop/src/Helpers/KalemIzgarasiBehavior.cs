/*
 * Adds editing behaviour to a WPF DataGrid through the IsEnabled attached property. When IsEnabled
 * is set to true, it hooks BeginningEdit, CellEditEnding, CurrentCellChanged and PreviewTextInput,
 * and creates a per-grid KalemIzgarasiDurumu kept in a private attached property. Subscribers to
 * that state object can veto editing of a cell, and they are told after each commit and after the
 * refresh that follows it. Moving keyboard focus onto a cell of an IsEditable column opens its
 * editor on its own, and typing on an IsProductColumn cell opens its ComboBox and puts the typed
 * text in it. While a cell is marked as open, refreshes only re-read TextBlock bindings, so the
 * open editor is not torn down by Items.Refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Carries the row item and the column that a notification refers to.
/// </summary>
public class KalemHucreEventArgs : EventArgs
{
    public KalemHucreEventArgs(object satir, DataGridColumn kolon)
    {
        Satir = satir;
        Kolon = kolon;
    }

    public object Satir { get; }
    public DataGridColumn Kolon { get; }
}

/// <summary>
/// Query form of the notification: a handler sets Iptal to true to keep the cell out of edit mode,
/// and IptalIstendiMi returns that flag.
/// </summary>
public sealed class KalemHucreSorguEventArgs : KalemHucreEventArgs
{
    public KalemHucreSorguEventArgs(object satir, DataGridColumn kolon)
        : base(satir, kolon)
    {
    }

    public bool Iptal { get; set; }
}

/// <summary>
/// Per-grid state, created once by KalemIzgarasiBehavior.Durum and shared by every handler of that
/// grid. It records the cell that is open for editing and exposes the events that consumers
/// subscribe to.
/// </summary>
public sealed class KalemIzgarasiDurumu
{
    private readonly DataGrid _izgara;

    internal KalemIzgarasiDurumu(DataGrid izgara)
    {
        _izgara = izgara;
    }

    public DataGrid Izgara => _izgara;
    /// <summary>
    /// While this is true, OnCurrentCellChanged opens no editor and the refresh after a commit is
    /// skipped. This file only reads the flag.
    /// </summary>
    public bool GeziniyorMu { get; set; }
    public object? AcikDuzenlemeSatiri { get; private set; }
    public DataGridColumn? AcikDuzenlemeKolonu { get; private set; }
    /// <summary>
    /// Only the column is tested here, because AcikDuzenlemeyiIsaretle and
    /// AcikDuzenlemeIziniTemizle always set and clear the row and the column together.
    /// </summary>
    public bool AcikDuzenlemeVar => AcikDuzenlemeKolonu != null;

    public event EventHandler<KalemHucreSorguEventArgs>? HucreDuzenlenebilirMi;
    public event EventHandler<KalemHucreEventArgs>? HucreCommitEdildi;
    public event EventHandler<KalemHucreEventArgs>? TazelemeTamamlandi;

    /// <summary>
    /// Refreshes in a way that keeps an open editor alive. With an open edit it only pushes bound
    /// values into realized TextBlocks; otherwise it regenerates the rows through Items.Refresh.
    /// </summary>
    public void SatirlariTazele()
    {
        try
        {
            if (AcikDuzenlemeVar)
                KalemIzgarasiBehavior.GorunurSatirHucreleriniTazele(_izgara);
            else
                _izgara.Items.Refresh();
        }
        catch
        {
            // DataGrid henüz tazeleme için hazır değil; bir sonraki veri yenilemesi devam eder.
        }
    }

    public void SatirHucreleriniTazele(object satir)
    {
        KalemIzgarasiBehavior.SatirHucreleriniTazele(_izgara, satir);
    }

    /// <summary>
    /// With no subscriber the cell counts as editable. All handlers share one args object, so the
    /// value the last handler writes to Iptal decides.
    /// </summary>
    internal bool IptalIstendiMi(object satir, DataGridColumn kolon)
    {
        var olay = HucreDuzenlenebilirMi;
        if (olay == null)
            return false;

        var args = new KalemHucreSorguEventArgs(satir, kolon);
        olay.Invoke(this, args);
        return args.Iptal;
    }

    internal void AcikDuzenlemeyiIsaretle(object satir, DataGridColumn kolon)
    {
        // Bu hücre artık düzenleniyor; sonraki Items.Refresh'ten korunur.
        AcikDuzenlemeSatiri = satir;
        AcikDuzenlemeKolonu = kolon;
    }

    /// <summary>
    /// Clears the mark only when both the row and the column match the marked cell. This way,
    /// ending the edit of some other cell does not drop the mark of a cell that is still open. Both
    /// comparisons are by reference.
    /// </summary>
    internal void AcikDuzenlemeIziniTemizle(object satir, DataGridColumn kolon)
    {
        if (AcikDuzenlemeSatiri == satir &&
            ReferenceEquals(AcikDuzenlemeKolonu, kolon))
        {
            AcikDuzenlemeSatiri = null;
            AcikDuzenlemeKolonu = null;
        }
    }

    internal void CommitYayinla(KalemHucreEventArgs args) =>
        HucreCommitEdildi?.Invoke(this, args);

    internal void TazelemeYayinla(KalemHucreEventArgs args) =>
        TazelemeTamamlandi?.Invoke(this, args);
}

public static class KalemIzgarasiBehavior
{
    /// <summary>
    /// Set on the DataGrid itself; the change callback attaches or detaches the event handlers.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(KalemIzgarasiBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Set on a column; OnCurrentCellChanged opens an editor automatically only for columns where
    /// this is true.
    /// </summary>
    public static readonly DependencyProperty IsEditableProperty =
        DependencyProperty.RegisterAttached(
            "IsEditable",
            typeof(bool),
            typeof(KalemIzgarasiBehavior),
            new PropertyMetadata(false));

    public static bool GetIsEditable(DependencyObject obj) => (bool)obj.GetValue(IsEditableProperty);
    public static void SetIsEditable(DependencyObject obj, bool value) => obj.SetValue(IsEditableProperty, value);

    /// <summary>
    /// Set on a column; OnPreviewTextInput forwards typed characters into the editor only for such
    /// columns.
    /// </summary>
    public static readonly DependencyProperty IsProductColumnProperty =
        DependencyProperty.RegisterAttached(
            "IsProductColumn",
            typeof(bool),
            typeof(KalemIzgarasiBehavior),
            new PropertyMetadata(false));

    public static bool GetIsProductColumn(DependencyObject obj) => (bool)obj.GetValue(IsProductColumnProperty);
    public static void SetIsProductColumn(DependencyObject obj, bool value) => obj.SetValue(IsProductColumnProperty, value);

    private static readonly DependencyProperty DurumProperty =
        DependencyProperty.RegisterAttached(
            "Durum",
            typeof(KalemIzgarasiDurumu),
            typeof(KalemIzgarasiBehavior),
            new PropertyMetadata(null));

    /// <summary>
    /// Creates the state on the first call and stores it on the grid, so every later call for the
    /// same grid returns the same instance. Consumers call this to subscribe to its events.
    /// </summary>
    public static KalemIzgarasiDurumu Durum(DataGrid izgara)
    {
        if (izgara.GetValue(DurumProperty) is KalemIzgarasiDurumu mevcut)
            return mevcut;

        var yeniDurum = new KalemIzgarasiDurumu(izgara);
        izgara.SetValue(DurumProperty, yeniDurum);
        return yeniDurum;
    }

    /// <summary>
    /// The handlers are always removed first, so setting true again never subscribes them twice.
    /// Setting false detaches them but leaves the state object on the grid.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid dg)
            return;

        dg.BeginningEdit -= OnBeginningEdit;
        dg.CellEditEnding -= OnCellEditEnding;
        dg.CurrentCellChanged -= OnCurrentCellChanged;
        dg.PreviewTextInput -= OnPreviewTextInput;

        if (e.NewValue is bool enabled && enabled)
        {
            Durum(dg);

            dg.BeginningEdit += OnBeginningEdit;
            dg.CellEditEnding += OnCellEditEnding;
            dg.CurrentCellChanged += OnCurrentCellChanged;
            dg.PreviewTextInput += OnPreviewTextInput;
        }
    }

    /// <summary>
    /// A veto cancels the edit. Otherwise the cell is marked as open, and refreshes avoid
    /// Items.Refresh until CellEditEnding clears the mark.
    /// </summary>
    private static void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (sender is not DataGrid dg)
            return;

        var durum = Durum(dg);
        if (durum.IptalIstendiMi(e.Row.Item, e.Column))
        {
            e.Cancel = true;
            return;
        }

        durum.AcikDuzenlemeyiIsaretle(e.Row.Item, e.Column);
    }

    private static void OnCurrentCellChanged(object? sender, EventArgs e)
    {
        if (sender is not DataGrid dg) return;

        var durum = Durum(dg);
        if (durum.GeziniyorMu) return;

        // Sadece klavye odaklıyken düzenlemeyi aç — aksi hâlde DataGrid henüz
        // düzenlenebileceği bir hücre seçilmemişken (ör. Satın Alma Satırları'nda
        // sadece Teslim alma kolonu düzenlenebilir) BeginEdit()'in tetiklediği
        // bekleyen geri çağırma, kullanıcı sonra tıklasa bile eski hücreyi
        // düzenleme moduna sokup Esc'yle tıklanan hücredeki değişikliği iptal
        // ettirebiliyor.
        if (!dg.IsKeyboardFocusWithin) return;

        var column = dg.CurrentCell.Column;
        if (column == null) return;
        if (!GetIsEditable(column)) return;

        var row = dg.CurrentCell.Item;
        if (row == null || row == CollectionView.NewItemPlaceholder) return;
        if (durum.IptalIstendiMi(row, column)) return;

        // Deferred at Input priority so that the grid has finished moving its current cell. If the
        // current column has changed in the meantime, the action does nothing.
        dg.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (!ReferenceEquals(dg.CurrentCell.Column, column))
                    return;

                dg.BeginEdit();

                var cellContent = column.GetCellContent(dg.CurrentCell.Item);
                if (cellContent == null) return;

                // In a ComboBox cell, focus goes to an inner TextBox when the template has one,
                // otherwise to the ComboBox. In a plain text cell, the TextBox text is selected so
                // that typing replaces it.
                var comboBox = FindVisualChild<ComboBox>(cellContent);
                if (comboBox != null)
                {
                    var textBox = FindVisualChild<TextBox>(comboBox);
                    if (textBox != null)
                        textBox.Focus();
                    else
                        comboBox.Focus();
                }
                else
                {
                    var textBox = FindVisualChild<TextBox>(cellContent);
                    if (textBox != null)
                    {
                        textBox.Focus();
                        textBox.SelectAll();
                    }
                }
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Typing while a product-column cell is current, but with no TextBox focused, starts editing
    /// and moves the typed characters into the ComboBox's text box.
    /// </summary>
    private static void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (sender is not DataGrid dg) return;

        var column = dg.CurrentCell.Column;
        if (column == null || !GetIsProductColumn(column)) return;

        var row = dg.CurrentItem;
        if (row == null) return;

        if (Durum(dg).IptalIstendiMi(row, column))
            return;

        if (string.IsNullOrEmpty(e.Text)) return;

        var focused = Keyboard.FocusedElement;
        if (focused is TextBox) return; // DataGrid düzenleme ComboBox'taki filtre kutusuna odaklı; oraya bırak.

        var typedText = e.Text;
        dg.BeginEdit();
        // Runs after BeginEdit has built the editing template. It opens the dropdown, puts the
        // typed text into the box, and places the caret at its end: typing "a" gives Text "a" and
        // CaretIndex 1. If the cell has no ComboBox with an inner TextBox, the characters are not
        // placed anywhere.
        dg.Dispatcher.BeginInvoke(new Action(() =>
        {
            var cellContent = dg.CurrentCell.Column?.GetCellContent(dg.CurrentItem);
            if (cellContent == null) return;

            var comboBox = FindVisualChild<ComboBox>(cellContent);
            var textBox = comboBox != null ? FindVisualChild<TextBox>(comboBox) : null;
            if (textBox != null && comboBox != null)
            {
                if (!comboBox.IsDropDownOpen)
                    comboBox.IsDropDownOpen = true;
                textBox.Focus();
                textBox.Text = typedText;
                textBox.CaretIndex = textBox.Text.Length;
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
        // Marked handled so the keystroke does not also take the grid's default path; the
        // characters reach the editor only through the deferred assignment.
        e.Handled = true;
    }

    /// <summary>
    /// Clears the open mark for this cell first. On a commit it then pushes the editor value into
    /// the source and defers the notifications and the refresh.
    /// </summary>
    private static void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (sender is not DataGrid dg) return;

        var durum = Durum(dg);
        durum.AcikDuzenlemeIziniTemizle(e.Row.Item, e.Column);

        if (e.EditAction != DataGridEditAction.Commit) return;

        // Updates the source explicitly so the item holds the edited value before
        // HucreCommitEdildi handlers run. When the element has any TextBox descendant, only that
        // Text binding is updated; the ComboBox SelectedValue binding is used only when there is
        // none.
        var element = e.EditingElement;
        if (element != null)
        {
            var editingTb = FindVisualChild<TextBox>(element);
            if (editingTb != null)
                editingTb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            else
            {
                var editingCb = FindVisualChild<ComboBox>(element);
                editingCb?.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
            }
        }

        var row = e.Row.Item;
        var column = e.Column;

        // Runs after the grid has finished ending the edit: it publishes the commit, refreshes
        // unless GeziniyorMu is set, and then publishes TazelemeTamamlandi. That last event fires
        // even when the refresh was skipped or pushed to a later pass.
        dg.Dispatcher.BeginInvoke(new Action(() =>
        {
            var args = new KalemHucreEventArgs(row, column);
            durum.CommitYayinla(args);

            if (!durum.GeziniyorMu)
            {
                try
                {
                    // If another cell was marked open in the meantime, only this row's TextBlocks
                    // are re-read so the new editor survives. Otherwise the pending cell and row
                    // edits are committed before Items.Refresh, which the grid refuses during an
                    // edit transaction.
                    if (durum.AcikDuzenlemeVar)
                    {
                        SatirHucreleriniTazele(dg, row);
                    }
                    else
                    {
                        dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                        dg.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                        dg.Items.Refresh();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Retries at Background priority and checks the open mark again, because it
                    // may have changed by then.
                    dg.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (!durum.AcikDuzenlemeVar)
                                dg.Items.Refresh();
                            else
                                SatirHucreleriniTazele(dg, row);
                        }
                        catch
                        {
                            // DataGrid bu sırada farklı bir düzen/commit turunda olabilir.
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }

            durum.TazelemeYayinla(args);
        }), System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Re-reads the TextBlock bindings of one item in every column without regenerating the row.
    /// Cells whose content is not realized are skipped, and a null item does nothing.
    /// </summary>
    public static void SatirHucreleriniTazele(DataGrid dg, object? satir)
    {
        if (satir == null) return;

        foreach (DataGridColumn column in dg.Columns)
        {
            var cellContent = column.GetCellContent(satir);
            if (cellContent == null) continue;
            MetinHedeflerimiTazele(cellContent);
        }
    }

    /// <summary>
    /// Visits every item, but rows that have no generated container yield null content and are
    /// skipped inside SatirHucreleriniTazele.
    /// </summary>
    public static void GorunurSatirHucreleriniTazele(DataGrid dg)
    {
        foreach (var item in dg.Items)
            SatirHucreleriniTazele(dg, item);
    }

    /// <summary>
    /// Depth-first walk that updates the Text binding target of every TextBlock at any depth; other
    /// element types are only walked through.
    /// </summary>
    private static void MetinHedeflerimiTazele(DependencyObject kok)
    {
        if (kok is TextBlock textBlock)
            textBlock.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();

        var cocukSayisi = VisualTreeHelper.GetChildrenCount(kok);
        for (var i = 0; i < cocukSayisi; i++)
            MetinHedeflerimiTazele(VisualTreeHelper.GetChild(kok, i));
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        return VisualTreeUtils.FindVisualChild<T>(parent);
    }
}
