/*
 * Code-behind for the sales invoice entry view that wires the invoice lines DataGrid, the header
 * combos and the view model together. Edits in the quantity and product columns have their start
 * values recorded at BeginningEdit, turned into a per-line pending entry at CellEditEnding, and
 * read back when the grid state reports a committed cell, which decides whether the view model
 * reprices the line. Focus requests from the view model are queued on the dispatcher, waiting
 * first for an open customer or branch dropdown to close. Enter/Tab moves between editable cells
 * and rows, raising the grid state's GeziniyorMu flag while the move is in progress. Mouse wheel,
 * delivery note row clicks and unit column double clicks are routed to the outer ScrollViewer and
 * view model commands.
 */
using System;
using System.Collections.Generic; // Dictionary<,>
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CYRIVIA.Application.DTOs.Sales; // DeliveryNoteDto
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class CreateSalesInvoiceView : UserControl
{
    /// <summary>
    /// Grid state for LinesDataGrid, obtained from KalemIzgarasiBehavior; its events drive
    /// editability, commit handling and entry-row upkeep, and its GeziniyorMu flag is raised during
    /// Enter/Tab navigation.
    /// </summary>
    private readonly KalemIzgarasiDurumu _izgara;
    /// <summary>
    /// Start value of the quantity or product cell being edited, set in BeginningEdit and reset in
    /// CellEditEnding whether the edit commits or cancels, so a cancelled edit cannot leak its
    /// start value into the next one.
    /// </summary>
    private decimal? _editStartQuantity;
    private int? _editStartProductId;
    /// <summary>
    /// Pending edit results keyed by line, written on commit in CellEditEnding and consumed by
    /// Izgara_HucreCommitEdildi; a second commit on the same line before consumption overwrites the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<InvoiceLineItem, (bool MiktarDegisti, decimal? OncekiMiktar, bool UrunDegisti)> _bekleyenDuzenlemeler = new();

    public CreateSalesInvoiceView()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because LinesDataGrid only exists once the XAML has
        // been loaded.
        _izgara = KalemIzgarasiBehavior.Durum(LinesDataGrid);
        _izgara.HucreDuzenlenebilirMi += Izgara_HucreDuzenlenebilirMi;
        _izgara.HucreCommitEdildi += Izgara_HucreCommitEdildi;
        _izgara.TazelemeTamamlandi += Izgara_TazelemeTamamlandi;
        ((DataGrid)LinesDataGrid).BeginningEdit += LinesDataGrid_BeginningEdit;
        ((DataGrid)LinesDataGrid).CellEditEnding += LinesDataGrid_CellEditEnding;

        // Fare tekeri: DataGrid üzerindeyken üstteki ScrollViewer kaydırılır.
        AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnDataGridPreviewMouseWheel));

        // Focus events are hooked per view model instance, so a view model assigned later is also
        // picked up.
        DataContextChanged += OnDataContextChanged;

        // Açılışta müşteri ComboBox'ına odaklan.
        Loaded += (_, _) =>
        {
            // Focus is only forced when the customer combo can actually take it.
            if (CustomerCombo.IsEnabled && CustomerCombo.IsVisible)
            {
                CYRIVIA.Desktop.Helpers.FocusChainBehavior.FocusElement(CustomerCombo);
            }
        };
    }

    /// <summary>
    /// ViewModel DataContext'e atanınca odak olayı bağlantılarını kurar/temizler.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from driving focus in this view after it has been
        // replaced.
        if (e.OldValue is CreateSalesInvoiceViewModel oldVm)
        {
            oldVm.FocusProductEntryRequested -= FocusProductEntry;
            oldVm.FocusBranchRequested -= FocusBranch;
            oldVm.FocusDateRequested -= FocusDate;
        }

        if (e.NewValue is CreateSalesInvoiceViewModel newVm)
        {
            newVm.FocusProductEntryRequested += FocusProductEntry;
            newVm.FocusBranchRequested += FocusBranch;
            newVm.FocusDateRequested += FocusDate;
        }
    }

    private void FocusBranch()
    {
        // Branch focus always waits on the customer combo, so choosing a customer from its open
        // dropdown moves on to the branch only after the list closes.
        DeferFocus((ComboBox)CustomerCombo, DoFocusBranch);
    }

    /// <summary>
    /// Tarih alanına odaklan. Müşteri veya şube dropdown'u açıksa önce kapanmasını bekler.
    /// </summary>
    private void FocusDate()
    {
        // Branch takes precedence when it is shown and open; otherwise the customer combo is
        // waited on if open; null means the focus step is queued immediately.
        ComboBox? sourceCombo = BranchCombo.IsVisible && BranchCombo.IsDropDownOpen
            ? BranchCombo
            : CustomerCombo.IsDropDownOpen ? CustomerCombo : null;

        DeferFocus(sourceCombo, () =>
        {
            // Conditions are checked again when the queued action runs, since the user may already
            // be typing in the lines grid; focus is never pulled away from there.
            if (LinesDataGrid.IsKeyboardFocusWithin)
                return;
            // Hala dropdown açık — müşteri veya şube — veya metin henüz çözülmemişse, bekle.
            if (CustomerCombo.IsDropDownOpen || (BranchCombo.IsVisible && BranchCombo.IsDropDownOpen))
                return;
            // Nothing retries if the check fails here; focus simply stays where it is.
            if (!CYRIVIA.Desktop.Helpers.FocusChainBehavior.IsComboTextResolved(CustomerCombo))
                return;
            Helpers.FocusChainBehavior.FocusElement(InvoiceDatePicker);
        });
    }

    /// <summary>
    /// Completion of the header focus chain hands off to the same product-entry focus path used by
    /// the view model.
    /// </summary>
    private void Header_ChainCompleted(object sender, RoutedEventArgs e) => FocusProductEntry();

    private void DoFocusBranch()
    {
        try
        {
            // The same guards as FocusDate apply, evaluated at dispatch time rather than when the
            // request was raised.
            if (LinesDataGrid.IsKeyboardFocusWithin)
                return;
            if (CustomerCombo.IsDropDownOpen)
                return;

            if (!CYRIVIA.Desktop.Helpers.FocusChainBehavior.IsComboTextResolved(CustomerCombo))
                return;

            if (!BranchCombo.IsVisible)
                return;

            // The combo is focused first, then its inner TextBox if the template has one, so
            // typing goes straight into an editable combo.
            BranchCombo.Focus();
            if (FindVisualChild<TextBox>(BranchCombo) is TextBox branchText)
                branchText.Focus();
        }
        catch
        {
            // Fokus hatası kullanıcı akışını bozmasın.
        }
    }

    /// <summary>
    /// Odak ürün ekleme alanına (ilk boş satırın Ürün hücresindeki ComboBox'ın metin kutusu) verilir.
    /// Müşteri veya şube dropdown'u açıksa önce kapanmasını bekler.
    /// </summary>
    private void FocusProductEntry()
    {
        ComboBox? sourceCombo = BranchCombo.IsVisible && BranchCombo.IsDropDownOpen
            ? BranchCombo
            : CustomerCombo.IsDropDownOpen ? CustomerCombo : null;

        DeferFocus(sourceCombo, DoFocusProductEntry);
    }

    private void DoFocusProductEntry()
    {
        try
        {
            // İlk boş satır (ProductId=0) = aktif kalem satırı.
            var template = ((DataGrid)LinesDataGrid).Items.OfType<InvoiceLineItem>().FirstOrDefault(l => l.ProductId == 0);
            // The entry row is the first line whose ProductId is 0; without one there is nothing
            // to focus.
            if (template == null)
                return;

            if (UrunColumn == null)
                return;

            // Setting the current cell, selecting, scrolling and then BeginEdit switches the Ürün
            // cell to its editing template; the row must be scrolled in so the cell exists.
            LinesDataGrid.CurrentCell = new DataGridCellInfo(template, UrunColumn);
            LinesDataGrid.SelectedItem = template;
            LinesDataGrid.ScrollIntoView(template, UrunColumn);
            LinesDataGrid.BeginEdit();

            // The editing ComboBox is only created after BeginEdit is processed, so its TextBox is
            // looked up in a later Input-priority dispatcher pass.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                var cell = UrunColumn.GetCellContent(template);
                var combo = cell != null ? FindVisualChild<ComboBox>(cell) : null;
                var text = combo != null ? FindVisualChild<TextBox>(combo) : null;
                if (text != null)
                    text.Focus();
            });
        }
        catch
        {
            // Fokus hatası kullanıcı akışını bozmasın.
        }
    }

    /// <summary>
    /// Kaynak ComboBox'ın dropdown'u açıksa kapanmasını bekler, ardından odak işlemini kuyruğa alır.
    /// </summary>
    private void DeferFocus(ComboBox? src, Action focusAction)
    {
        // With an open dropdown, a one-shot handler removes itself on the first close and then
        // queues the action; if the dropdown never closes, the action never runs.
        if (src != null && src.IsDropDownOpen)
        {
            void OnDropDownClosed(object? s, EventArgs args)
            {
                src.DropDownClosed -= OnDropDownClosed;
                Dispatcher.BeginInvoke(focusAction, DispatcherPriority.Background);
            }

            src.DropDownClosed += OnDropDownClosed;
            return;
        }

        // Background priority lets pending input, layout and bindings finish before focus moves.
        Dispatcher.BeginInvoke(focusAction, DispatcherPriority.Background);
    }

    private void LinesDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // An edit already cancelled by another handler records no start value.
        if (e.Cancel)
            return;
        if (e.Row.Item is not InvoiceLineItem line)
            return;

        // Koli and Adet both edit the line's Quantity, so either column records the same start
        // value.
        if (e.Column == KoliColumn || e.Column == AdetColumn)
            _editStartQuantity = line.Quantity;
        else if (e.Column == UrunColumn)
            _editStartProductId = line.ProductId;
    }

    private void LinesDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        var isQuantityColumn = e.Column == KoliColumn || e.Column == AdetColumn;
        var isProductColumn = e.Column == UrunColumn;
        if (!isQuantityColumn && !isProductColumn)
            return;

        // Start values are taken only for the column kind being ended, so a product edit never
        // reads a stale quantity start value.
        var startQty = isQuantityColumn ? _editStartQuantity : null;
        int? startProductId = isProductColumn ? _editStartProductId : null;
        if (isQuantityColumn)
            _editStartQuantity = null;
        if (isProductColumn)
            _editStartProductId = null;

        // Cancelled edits stop here, after the start values have already been cleared.
        if (e.EditAction != DataGridEditAction.Commit)
            return;
        if (e.Row?.Item is not InvoiceLineItem line)
            return;

        // Example: Quantity 5 at start, user enters 8 in Adet and commits, giving (true, 5,
        // false); entering 5 again gives (false, 5, false) and no repricing follows.
        _bekleyenDuzenlemeler[line] = (startQty.HasValue && line.Quantity != startQty.Value, startQty,
            startProductId.HasValue && line.ProductId != startProductId.Value);
    }

    private void Izgara_HucreDuzenlenebilirMi(object sender, KalemHucreSorguEventArgs e)
    {
        if (e.Satir is not InvoiceLineItem line)
            return;
        // Kaynaktan (irsaliyeden) gelen satır düzenlenemez.
        if (line.IsFromSource)
        {
            // Every column of a source-backed line is blocked, not only the product cell.
            e.Iptal = true;
            return;
        }
        // Lot seçili satırda Ürün hücresi düzenlenemez.
        if (ReferenceEquals(e.Kolon, UrunColumn) && line.HasLotSelected) { 
            // Only the Ürün column is blocked for a line with a lot selected; other cells remain
            // editable.
            e.Iptal = true;
        }
    }

    private void Izgara_HucreCommitEdildi(object sender, KalemHucreEventArgs e)
    {
        if (e.Satir is not InvoiceLineItem line)
            return;
        if (DataContext is not CreateSalesInvoiceViewModel vm)
            return;

        // If no entry exists, the out value is the default tuple (false, null, false), so neither
        // repricing branch runs.
        _bekleyenDuzenlemeler.Remove(line, out var duzenlemeBilgi);

        var isQuantityColumn = e.Kolon == KoliColumn || e.Kolon == AdetColumn;

        // Ürün değişti (commit, başlangıçtan farklı) → müşteri fiyatı ve iskontosu yeniden uygulanır.
        if (ReferenceEquals(e.Kolon, UrunColumn) && duzenlemeBilgi.UrunDegisti && line.ProductId > 0)
        {
            // The product branch is tested first, so a product-column commit never takes the
            // quantity path; ProductId > 0 skips a cell cleared back to the empty entry row.
            vm.ApplyCustomerPriceAndDiscountToLineAsync(line, null, InvoiceLineRepriceMode.ProductChanged);
        }
        // Koli/Adet değişti (commit) → önceki miktarla birlikte yeniden fiyatlanır.
        else if (isQuantityColumn && duzenlemeBilgi.MiktarDegisti && line.ProductId > 0 && !line.IsFromSource)
        {
            // The previous quantity is passed along so the view model can compare it with the new
            // one.
            vm.ApplyCustomerPriceAndDiscountToLineAsync(
                line, oldQuantity: duzenlemeBilgi.OncekiMiktar,
                mode: InvoiceLineRepriceMode.QuantityChanged);
        }
    }

    private void Izgara_TazelemeTamamlandi(object sender, KalemHucreEventArgs e)
    {
        // After each grid refresh the view model is asked to keep an empty entry row available.
        if (DataContext is CreateSalesInvoiceViewModel vm)
            vm.EnsureLineEntryRow();
    }

    /// <summary>Görünür, düzenlenebilir ve Ürün sütunu olmayan kolonlar, görüntü sırasına göre.</summary>
    private System.Collections.Generic.List<DataGridColumn> DuzenlenebilirKolonlar() =>
        ((DataGrid)LinesDataGrid).Columns.Where(c => KalemIzgarasiBehavior.GetIsEditable(c)
                                         && !KalemIzgarasiBehavior.GetIsProductColumn(c)
                                         && c.Visibility == Visibility.Visible)
                             .OrderBy(c => c.DisplayIndex).ToList();

    /// <summary>Enter/Tab ile sonraki (Shift ile önceki) düzenlenebilir hücreye geçiş.</summary>
    private void LinesDataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Tab)
            return;

        var dg = sender as DataGrid;
        if (dg == null)
            return;

        // Without a current column there is no origin for navigation, so the key falls through to
        // default handling.
        var col = dg.CurrentCell.Column;
        if (col == null)
            return;

        // Ürün sütununda: vurgulanan/seçili ürün onaylanır; seçilecek ürün yoksa hücrede kalınır.
        if (col == UrunColumn)
        {
            // The current cell is in its editing template here, so its ComboBox can be found in
            // the visual tree.
            FrameworkElement? c = dg.CurrentCell.Column.GetCellContent(dg.CurrentCell.Item);
            ComboBox? productCombo = c != null ? FindVisualChild<ComboBox>(c) : null;

            if (productCombo != null)
            {
                var txt = FindVisualChild<TextBox>(productCombo);
                bool hasText = !string.IsNullOrWhiteSpace(txt?.Text);

                // Selection order is the highlighted item of the open list, then the existing
                // selection, then a sole remaining item when text was typed; for example, typed
                // text with one match and nothing highlighted picks that match.
                object? chosenItem = productCombo.IsDropDownOpen ? GetHighlightedItem(productCombo) : null;
                if (chosenItem == null) chosenItem = productCombo.SelectedItem;
                if (chosenItem == null && hasText && productCombo.Items.Count == 1)
                    chosenItem = productCombo.Items[0];

                if (chosenItem != null)
                {
                    // Assigning only when the choice differs avoids a redundant update;
                    // UpdateSource pushes the value to the line immediately instead of waiting for
                    // the binding's own trigger.
                    if (!object.Equals(chosenItem, productCombo.SelectedItem))
                    {
                        productCombo.SelectedItem = chosenItem;
                        productCombo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                    }
                    productCombo.IsDropDownOpen = false;
                }
                else
                {
                    // With no product to accept, typed text reopens the list so the matches are
                    // visible, and the key is swallowed so focus stays in the cell.
                    if (hasText)
                        productCombo.IsDropDownOpen = true;

                    e.Handled = true;
                    return;
                }
            }
        }
        else if (e.Key == Key.Enter)
        {
            // Açık dropdown'daki Enter ComboBox'a bırakılır.
            if (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen)
                return;
        }

        // Editable columns exclude the product column, which is only targeted explicitly for the
        // entry row.
        var editableColumns = DuzenlenebilirKolonlar();
        if (editableColumns.Count == 0)
            return;

        bool geriGit = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        int currentDisplayIndex = col.DisplayIndex;
        // An index of -1 means the current item is no longer in the grid, so navigation is
        // abandoned.
        int rowIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
        if (rowIndex < 0)
            return;

        DataGridColumn? hedefKolon;
        int hedefSatir = rowIndex;

        if (geriGit)
        {
            // Backward: the nearest editable column to the left; if none, the last editable column
            // of the previous row; on the first row the key is left unhandled.
            hedefKolon = editableColumns.LastOrDefault(c => c.DisplayIndex < currentDisplayIndex);
            if (hedefKolon == null)
            {
                hedefSatir = rowIndex - 1;
                if (hedefSatir < 0)
                    return;
                hedefKolon = editableColumns[editableColumns.Count - 1];
            }
        }
        else
        {
            // Forward: with editable DisplayIndex values 2, 3 and 5, a current index of 3 moves to
            // 5, while 5 moves to the next row.
            hedefKolon = editableColumns.FirstOrDefault(c => c.DisplayIndex > currentDisplayIndex);
            if (hedefKolon == null)
            {
                hedefSatir = rowIndex + 1;
                // Past the last row, the view model may append an entry row; if the count is still
                // unchanged, navigation stops.
                if (hedefSatir >= dg.Items.Count)
                {
                    // Son satırdayken yeni giriş satırı eklenir.
                    if (DataContext is CreateSalesInvoiceViewModel vm)
                        vm.EnsureLineEntryRow();
                    if (hedefSatir >= dg.Items.Count)
                        return;
                }

                // A next row with ProductId 0 is the entry row and starts at the product column;
                // any other row starts at the first editable column.
                hedefKolon = dg.Items[hedefSatir] is InvoiceLineItem nextLine && nextLine.ProductId == 0
                    ? UrunColumn
                    : editableColumns[0];
            }
        }

        if (hedefKolon == null)
            return;

        // The flag is raised before the commits below and is lowered by the deferred steps,
        // including their early exits and caught failures.
        _izgara.GeziniyorMu = true;
        // Committing the cell and then the row ends the edit, which runs CellEditEnding and
        // records any pending change before the grid moves.
        dg.CommitEdit(DataGridEditingUnit.Cell, true);
        dg.CommitEdit(DataGridEditingUnit.Row, true);

        // Copies for the closures; hedefKolon is known to be non-null at this point.
        int gorevHedefSatir = hedefSatir;
        var gorevHedefKolon = hedefKolon;

        // ContextIdle runs after the commit effects and any entry row added above have been
        // processed by the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Refresh regenerates the rows, so the target index is checked again in case the
                // item list shrank.
                dg.Items.Refresh();
                if (gorevHedefSatir >= dg.Items.Count)
                {
                    _izgara.GeziniyorMu = false;
                    return;
                }

                var item = dg.Items[gorevHedefSatir];
                dg.CurrentCell = new DataGridCellInfo(item, gorevHedefKolon);
                dg.SelectedItem = item;
                dg.ScrollIntoView(item, gorevHedefKolon);

                // BeginEdit waits for a later Input pass so the row scrolled into view has a
                // container.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        dg.BeginEdit();

                        // The editing template is built after BeginEdit, so focus is placed in a
                        // further pass.
                        Dispatcher.BeginInvoke(() =>
                        {
                            // If BeginEdit already focused a text or combo element, nothing more
                            // is done.
                            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                            {
                                _izgara.GeziniyorMu = false;
                                return;
                            }

                            var cell = gorevHedefKolon.GetCellContent(dg.Items[gorevHedefSatir]);
                            if (cell != null)
                            {
                                // Combo cells get focus in their TextBox when they have one,
                                // otherwise on the combo itself.
                                var cb = FindVisualChild<ComboBox>(cell);
                                if (cb != null)
                                {
                                    var tb = FindVisualChild<TextBox>(cb);
                                    if (tb != null)
                                        tb.Focus();
                                    else
                                        cb.Focus();
                                    _izgara.GeziniyorMu = false;
                                    return;
                                }

                                var txt = FindVisualChild<TextBox>(cell);
                                if (txt != null)
                                {
                                    // Selecting all lets the next keystroke replace the old value.
                                    txt.Focus();
                                    txt.SelectAll();
                                }
                            }

                            _izgara.GeziniyorMu = false;
                        }, DispatcherPriority.Input);
                    }
                    catch
                    {
                        _izgara.GeziniyorMu = false;
                    }
                }, DispatcherPriority.Input);
            }
            catch
            {
                _izgara.GeziniyorMu = false;
            }
        }, DispatcherPriority.ContextIdle);

        // Handling the key stops the DataGrid's own Enter/Tab movement, which would otherwise run
        // alongside the deferred move.
        e.Handled = true;
    }

    private static object? GetHighlightedItem(ComboBox combo)
    {
        // Containers exist only for generated items, so unrealized items are skipped; the first
        // highlighted or keyboard-focused item wins.
        for (int i = 0; i < combo.Items.Count; i++)
        {
            var cont = combo.ItemContainerGenerator.ContainerFromIndex(i) as ComboBoxItem;
            if (cont != null && (cont.IsHighlighted || cont.IsKeyboardFocused))
                return combo.Items[i];
        }
        return null;
    }

    // -------------------------------------------------------------------------
    // İrsaliye satırı seçimi
    // PreviewMouseLeftButtonUp: Satırın herhangi bir yerine tıklama seçimi değiştirir.
    // CheckBox'a yapılan tıklama CheckBox'ın kendisine bırakılır.
    // -------------------------------------------------------------------------
    private void DeliveryNoteRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the checkbox are left to its own binding, so one click never toggles twice.
        if (IsClickOnCheckBox(e.OriginalSource as DependencyObject)) return;

        // Only rows bound to a DeliveryNoteDto are toggled, through the view model's command.
        if (sender is DataGridRow row && row.DataContext is DeliveryNoteDto note &&
            DataContext is CreateSalesInvoiceViewModel vm)
            vm.ToggleDeliveryNoteSelectionCommand.Execute(note);
    }

    /// <summary>
    /// Tıklama kaynağı veya görsel ağaçtaki ebeveynlerinden biri CheckBox mı.
    /// </summary>
    private static bool IsClickOnCheckBox(DependencyObject? source)
    {
        // The walk starts at the click source itself, so a click directly on the CheckBox counts.
        while (source != null)
        {
            if (source is CheckBox) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Fare tekerini DataGrid'i içeren en yakın ScrollViewer'a iletir.
    /// </summary>
    private void OnDataGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A wheel event already marked handled is left alone.
        if (e.Handled) return;
        DataGrid? dg = FindParent<DataGrid>(e.OriginalSource as DependencyObject);
        if (dg == null) return;
        ScrollViewer? outer = FindParent<ScrollViewer>(dg);
        if (outer == null) return;
        // Marking the original handled keeps the DataGrid's own scroller from consuming it; a new
        // bubbling MouseWheel with the same delta is raised on the outer ScrollViewer.
        e.Handled = true;
        var fwd = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        };
        outer.RaiseEvent(fwd);
    }

    /// <summary>
    /// Birim sütununda çift tıklama, ürünü seçilmiş satır için birim/miktar seçiciyi açar.
    /// </summary>
    private void LinesDataGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Çift tıklamayı izgara yakala 
        if (e.ChangedButton != MouseButton.Left || e.ClickCount != 2)
            return;

        var source = e.OriginalSource as DependencyObject;
        // Text content elements are not Visuals and cannot be walked with VisualTreeHelper, so the
        // walk starts one step up the logical tree.
        if (source is DependencyObject && source is not Visual)
            source = LogicalTreeHelper.GetParent(source);

        var cell = FindParent<DataGridCell>(source);
        if (cell?.Column == null)
            return;
        // Only double clicks in the unit column are intercepted; all others go on to the grid.
        if (!ReferenceEquals(cell.Column, BirimColumn))
            return;

        // Metin kutusu içindeki tıklama yakalanmaz.
        if (FindParent<TextBox>(source) != null)
            return;

        // Lines without a product have no unit to choose.
        if (cell.DataContext is not InvoiceLineItem line || line.ProductId <= 0)
            return;

        if (DataContext is not CreateSalesInvoiceViewModel vm)
            return;

        // The double click is consumed even if the command refuses to run.
        e.Handled = true;
        if (vm.OpenUnitQuantityPickerCommand.CanExecute(line))
            vm.OpenUnitQuantityPickerCommand.Execute(line);
    }

    /// <summary>
    /// The search includes the starting element itself and goes up the visual tree.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T parent)
                return parent;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        // The search is delegated to VisualTreeUtils.
        return VisualTreeUtils.FindVisualChild<T>(parent);
    }
}
