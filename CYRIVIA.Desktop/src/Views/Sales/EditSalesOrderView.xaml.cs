/*
 * Wires the sales order edit screen to the shared line grid state and enforces the order-specific
 * rules. Grid events block locked or fixed cells, recompute a line's quantity and amounts after a
 * commit, and ask the view model to update totals and its template row after a refresh. Keyboard
 * handlers move from the header chain into the first empty product cell and step Tab/Enter through
 * editable columns. Each move commits open edits and places focus in later dispatcher passes. The
 * view model is re-subscribed on every DataContext change so its refresh requests reach the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Desktop.Views.Sales
{
    /// <summary>Sipariş düzenleme ekranı. Kalemler, paylaşılan `KalemIzgarasi`
    /// davranışıyla düzenlenir. Bu sınıf yalnızca siparişe özgü kuralları ekler:
    /// kilitli hücreler, satır hesapları ve Tab/Enter gezinmesi.</summary>
    public partial class EditSalesOrderView : UserControl
    {
        /// <summary>
        /// Grid state for DetailsDataGrid. Its events carry the line rules, and its GeziniyorMu
        /// flag stays raised while a keyboard move is in progress.
        /// </summary>
        private readonly KalemIzgarasiDurumu _izgara;

        public EditSalesOrderView()
        {
            InitializeComponent();
            // Taken after InitializeComponent, because DetailsDataGrid exists only once the XAML
            // is loaded.
            _izgara = KalemIzgarasiBehavior.Durum(DetailsDataGrid);
            _izgara.HucreDuzenlenebilirMi += Izgara_HucreDuzenlenebilirMi;
            _izgara.HucreCommitEdildi += Izgara_HucreCommitEdildi;
            _izgara.TazelemeTamamlandi += Izgara_TazelemeTamamlandi;
            DataContextChanged += OnDataContextChanged;
            // İlk açılışta imleci müşteri kutusuna yerleştir:
            // kullanıcı sayfa açılır açılmaz yazarak müşteri araması başlatabilsin.
            Loaded += (_, _) =>
            {
                if (CustomerCombo.IsEnabled && CustomerCombo.IsVisible)
                    FocusChainBehavior.FocusElement(CustomerCombo);
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching the old view model stops it from calling RefreshLines on this view after
            // the DataContext is replaced.
            if (e.OldValue is EditSalesOrderViewModel old)
                old.RefreshLinesRequested -= RefreshLines;
            if (e.NewValue is EditSalesOrderViewModel vm)
                vm.RefreshLinesRequested += RefreshLines;
        }

        private void RefreshLines() => _izgara.SatirlariTazele();

        /// <summary>Üst satırdaki müşteri → şube → sipariş tarihi → ... zincirinin
        /// son elemanı işlenince çağrılır (bkz.
        /// <see cref="CYRIVIA.Desktop.Helpers.FocusChainBehavior"/>): imleç ürünü henüz
        /// seçilmemiş ilk satırın ürün hücresine geçer ve hücredeki ürün kutusunun
        /// metin alanı odaklanır.</summary>
        private void Header_ChainCompleted(object sender, RoutedEventArgs e)
        {
            try
            {
                // A row with ProductId 0 counts as empty. If there is none, the method returns and
                // focus stays where it is.
                var firstEmptyRow = DetailsDataGrid.Items
                    .OfType<SalesOrderDetail>()
                    .FirstOrDefault(d => d.ProductId == 0);
                if (firstEmptyRow is null) return;

                var col = ProductColumn;
                if (col is null) return;

                DetailsDataGrid.CurrentCell = new DataGridCellInfo(firstEmptyRow, col);
                DetailsDataGrid.SelectedItem = firstEmptyRow;
                DetailsDataGrid.ScrollIntoView(firstEmptyRow, col);
                DetailsDataGrid.BeginEdit();
                // BeginEdit builds the editing content, and the text box search is deferred to a
                // later dispatcher pass at Input priority. The search runs ComboBox first, then
                // the TextBox inside it, and stops quietly if either is missing.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var cellContent = col.GetCellContent(firstEmptyRow);
                    var combo = cellContent is not null ? VisualTreeUtils.FindVisualChild<ComboBox>(cellContent) : null;
                    var textBox = combo is not null ? VisualTreeUtils.FindVisualChild<TextBox>(combo) : null;
                    if (textBox is not null) textBox.Focus();
                }), DispatcherPriority.Input);
            }
            catch { }
        }


        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the tunnelling preview, so Escape runs GoBackCommand before any child
            // control sees the key.
            if (e.Key == Key.Escape &&
                DataContext is EditSalesOrderViewModel vm)
            {
                vm.GoBackCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void LeaveOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is EditSalesOrderViewModel vm)
                vm.CancelLeaveCommand.Execute(null);
        }

        /// <summary>
        /// Marking the click handled stops it from reaching handlers further up the tree.
        /// </summary>
        private void LeaveCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => e.Handled = true;

        // ---- Paylaşılan kalem ızgarası davranışı (KalemIzgarasiBehavior) kesişimi ----

        private void Izgara_HucreDuzenlenebilirMi(object? sender, KalemHucreSorguEventArgs e)
        {
            // True only when the DataContext is the view model and CanEditLines is false. With any
            // other DataContext, only the product-cell rule below can block a cell.
            bool editMode = DataContext is EditSalesOrderViewModel vm && !vm.CanEditLines;
            // Kalemler kilitliyken koli, ek miktar ve ambalaj hücreleri düzenlenemez.
            // "Ürün" hücresi ise yalnızca ürünü henüz seçilmemiş satırda değiştirilebilir.
            if (editMode && (e.Kolon == CaseQtyColumn || e.Kolon == ExtraQtyColumn || e.Kolon == PackageTypeColumn))
            {
                e.Iptal = true; return;
            }
            // For example, a row with ProductId 5 cannot change its product, while a row with
            // ProductId 0 can unless lines are locked. A non-detail row gives null here, the
            // comparison is false, and the cell is allowed.
            if (e.Kolon == ProductColumn && (editMode || (e.Satir as SalesOrderDetail)?.ProductId > 0))
            {
                e.Iptal = true; return;
            }
        }

        /// <summary>Hücre onaylanınca çağrılır. Ürün seçildiyse ürün bilgileri satıra
        /// uygulanır. Koli ya da ek miktar değiştiyse sipariş miktarı yeniden hesaplanır.
        /// Ardından satırın iskonto, KDV ve toplam tutarları güncellenir.</summary>
        private void Izgara_HucreCommitEdildi(object? sender, KalemHucreEventArgs e)
        {
            // Rows that are not SalesOrderDetail skip every step, including the amount
            // recalculation.
            if (e.Satir is not SalesOrderDetail line) return;
            if (e.Kolon == ProductColumn && line.ProductId > 0)
            {
                // The call is not awaited, so the amounts below use the line's values as they are
                // when it returns.
                if (DataContext is EditSalesOrderViewModel vm) vm.ApplyProductToLineAsync(line);
            }
            if (e.Kolon == CaseQtyColumn || e.Kolon == ExtraQtyColumn)
            {
                // The old quantity is kept so the view model can compare it with the new one when
                // it refreshes the discount.
                var previousOrderedQuantity = line.OrderedQuantity;
                var caseQty = line.CaseQuantity ?? 0m;
                var unitsPerCase = line.UnitsPerCase ?? 1;
                var extraQty = line.ExtraQuantity;
                // For example, 3 cases × 12 units + 4 extra = 40. A null case count counts as 0,
                // and a null units-per-case counts as 1.
                line.OrderedQuantity = (caseQty * unitsPerCase) + extraQty;
                if (DataContext is EditSalesOrderViewModel quantityVm)
                    quantityVm.RefreshLineDiscountForQuantity(line, previousOrderedQuantity);
            }
            // Runs after every committed column, not only quantity or product. For example, 40 ×
            // 2.50 = 100, a 10% discount gives 10, the total is 90, 20% tax gives 18, and 108 with
            // tax.
            decimal grossAmount = line.OrderedQuantity * line.UnitPrice;
            line.DiscountAmount = grossAmount * (line.DiscountPercentage / 100m);
            line.LineTotal = grossAmount - line.DiscountAmount;
            line.TaxAmount = line.LineTotal * (line.TaxRate / 100m);
            line.LineTotalWithTax = line.LineTotal + line.TaxAmount;
        }

        private void Izgara_TazelemeTamamlandi(object? sender, KalemHucreEventArgs e)
        {
            if (DataContext is EditSalesOrderViewModel vm)
            {
                vm.NotifyTotalsChanged();
                vm.EnsureTemplateRowAfterEdit();
            }
        }

        // ==================================================================
        // Tab ile geçilebilir sütunların (düzenlenebilir, görünür, ürün sütunu
        // hariç) artan DisplayIndex sırasına göre listesi. Tab/Shift+Tab ya da
        // Enter ile bir sonraki hücreye geçerken hedef sütun, sabit sütun
        // isimleri yerine bu listeden belirlenir.
        // ==================================================================
        private List<DataGridColumn> DuzenlenebilirKolonlar()
        {
            // The product column is left out, so Tab never lands on it within a row. It is reached
            // only as the first cell of a row that has no product yet.
            return DetailsDataGrid.Columns
                .Where(c => KalemIzgarasiBehavior.GetIsEditable(c)
                         && !KalemIzgarasiBehavior.GetIsProductColumn(c)
                         && c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
        }

        // Tab ya da Enter ile satır içinde düzenlenebilir sütunlar arasında ilerlenir;
        // satırın sonunda bir sonraki satıra geçilir (Shift ile geriye doğru).
        // Hedef hücre düzenlemeye alınır ve içindeki ComboBox ya da TextBox odaklanır.
        private void DetailsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every other key passes through untouched.
            if (e.Key != Key.Tab && e.Key != Key.Enter) return;
            if (sender is not DataGrid dg) return;
            var currentColumn = dg.CurrentCell.Column;
            if (currentColumn is null) return;

            if (e.Key == Key.Enter &&
                System.Windows.Input.Keyboard.FocusedElement is ComboBox cb &&
                cb.IsDropDownOpen) {
                // The key is not handled, so the ComboBox takes the Enter.
                return; // açık listede Enter seçimi onaylar
            }

            var cols = DuzenlenebilirKolonlar();
            if (cols.Count == 0) return;

            bool shiftHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            int currentDisplayIndex = currentColumn.DisplayIndex;
            int currentRowIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
            // The current item was not found in Items, so nothing moves.
            if (currentRowIndex < 0) return;

            int targetRowIndex = currentRowIndex;
            DataGridColumn? target;
            if (shiftHeld)
            {
                // For editable DisplayIndexes 2, 4 and 6, Shift+Tab from 4 goes to 2. From 2 it
                // goes to 6 on the previous row. On the first row it returns unhandled.
                target = cols.LastOrDefault(c => c.DisplayIndex < currentDisplayIndex);
                if (target is null)
                {
                    targetRowIndex = currentRowIndex - 1;
                    if (targetRowIndex < 0) return;
                    target = cols[^1];
                }
            }
            else
            {
                // Forward from 4 goes to 6. From 6 the move wraps to the next row.
                target = cols.FirstOrDefault(c => c.DisplayIndex > currentDisplayIndex);
                if (target is null)
                {
                    targetRowIndex = currentRowIndex + 1;
                    if (targetRowIndex >= dg.Items.Count)
                    {
                        // Son satırın son sütunundan çıkılırken, gerekiyorsa sona
                        // boş bir şablon satırı eklenir.
                        if (DataContext is EditSalesOrderViewModel lastVm) lastVm.EnsureTemplateRowAfterEdit();
                        // Checked again after the view model had a chance to append a template
                        // row. If none was added, the key is left unhandled.
                        if (targetRowIndex >= dg.Items.Count) return;
                    }
                    // The next row opens on its product cell when it has no product yet, otherwise
                    // on the first editable column. Non-detail rows give null and use cols[0].
                    target = (dg.Items[targetRowIndex] as SalesOrderDetail)?.ProductId == 0
                        ? ProductColumn
                        : cols[0];
                }
            }
            if (target is null) return;

            // Açık düzenlemeler onaylanır. Hedef hücreye geçiş, ızgara tazelendikten
            // sonra yapılır.
            _izgara.GeziniyorMu = true;
            // The cell is committed first, then the row, so both edit levels are closed before the
            // grid is refreshed.
            dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            dg.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            // Copied into locals that the deferred lambdas capture.
            int targetRow = targetRowIndex;
            var targetColumn = target;
            // ContextIdle lets work queued by the commits run first. Because Items.Refresh
            // regenerates the rows, the target is found again by index.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    dg.Items.Refresh();
                    // The refresh may have left fewer rows. In that case only the flag is reset.
                    if (targetRow < dg.Items.Count)
                    {
                        var targetItem = dg.Items[targetRow];
                        dg.CurrentCell = new DataGridCellInfo(targetItem, targetColumn);
                        dg.SelectedItem = targetItem;
                        dg.ScrollIntoView(targetItem, targetColumn);
                        // Satır sanal panelde henüz çizilmemiş olabilir. Bu yüzden
                        // hücre içeriği sonraki Dispatcher turlarında aranır.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                dg.BeginEdit();
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // BeginEdit already put focus into an editor, so nothing more
                                    // is done.
                                    if (System.Windows.Input.Keyboard.FocusedElement is TextBox || System.Windows.Input.Keyboard.FocusedElement is ComboBox)
                                    {
                                        _izgara.GeziniyorMu = false;
                                        return;
                                    }
                                    var host = targetColumn.GetCellContent(dg.Items[targetRow]);
                                    if (host is not null)
                                    {
                                        var combo = VisualTreeUtils.FindVisualChild<ComboBox>(host);
                                        // The ComboBox list is opened so the user can pick
                                        // straight away. A TextBox gets its text selected so that
                                        // typing replaces it.
                                        if (combo is not null) { combo.Focus(); combo.IsDropDownOpen = true; _izgara.GeziniyorMu = false; return; }
                                        var textBox = VisualTreeUtils.FindVisualChild<TextBox>(host);
                                        if (textBox is not null) { textBox.Focus(); textBox.SelectAll(); }
                                    }
                                    _izgara.GeziniyorMu = false;
                                }), DispatcherPriority.Input);
                            }
                            catch { _izgara.GeziniyorMu = false; }
                        }), DispatcherPriority.Input);
                    }
                    else _izgara.GeziniyorMu = false;
                }
                catch { _izgara.GeziniyorMu = false; }
            }), DispatcherPriority.ContextIdle);
            // Reached only when a move was scheduled. Every early return leaves the key to the
            // grid's own handling.
            e.Handled = true;
        }
    }
}
