/*
 * Code-behind for the sales quotation editor. It moves keyboard focus through the customer and
 * branch combos, the date picker and the line-item grid, and it recalculates line amounts when a
 * grid cell commits. Focus and refresh requests from the view model are wired up whenever the
 * DataContext changes. Focus moves are queued on the Dispatcher, and they wait first for any open
 * drop-down to close. A grid-state object taken from KalemIzgarasiBehavior raises editability,
 * commit and refresh-completed events that are handled here. Its GeziniyorMu flag is raised during
 * Enter/Tab navigation and cleared by the queued callbacks that finish it.
 */
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Domain.Entities.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.Views.Sales
{
    public partial class CreateSalesQuotationView : UserControl
    {
        /// <summary>Kalem ızgarasının düzenleme durumu.</summary>
        private readonly KalemIzgarasiDurumu _izgara;

        public CreateSalesQuotationView()
        {
            InitializeComponent();
            // The grid-state object is read from DetailsDataGrid, so this must run after
            // InitializeComponent has created the grid.
            _izgara = KalemIzgarasiBehavior.Durum(DetailsDataGrid);
            _izgara.HucreDuzenlenebilirMi += Izgara_HucreDuzenlenebilirMi;
            _izgara.HucreCommitEdildi += Izgara_HucreCommitEdildi;
            _izgara.TazelemeTamamlandi += Izgara_TazelemeTamamlandi;
            // Handling DataContextChanged lets the view-model events be rewired each time a new
            // view model is assigned, not just once at construction.
            DataContextChanged += OnDataContextChanged;

            // Açılışta müşteri combo'suna odaklan
            Loaded += (_, _) =>
            {
                // When the customer combo is disabled or hidden, focus is left alone.
                if (CustomerCombo.IsEnabled && CustomerCombo.IsVisible)
                {
                    FocusChainBehavior.FocusElement(CustomerCombo);
                }
            };
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
             // An empty Customers list is the only signal that initialization has not run, so a
             // later Loaded on the same view model does not reload it.
             if (DataContext is CreateSalesQuotationViewModel vm && vm.Customers.Count == 0)
            {
                await vm.InitializeAsync();
            }
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Eski ViewModel'in abonelerini serbest bırak.
            if (e.OldValue is CreateSalesQuotationViewModel oldVm)
            {
                // Unsubscribing keeps a view model that is no longer shown from driving focus in
                // this view.
                oldVm.FocusProductEntryRequested -= FocusProductEntry;
                oldVm.FocusBranchRequested -= FocusBranch;
                oldVm.FocusDateRequested -= FocusDate;
                oldVm.RefreshLinesRequested -= RefreshLines;
            }

            if (e.NewValue is CreateSalesQuotationViewModel newVm)
            {
                newVm.FocusProductEntryRequested += FocusProductEntry;
                newVm.FocusBranchRequested += FocusBranch;
                newVm.FocusDateRequested += FocusDate;
                newVm.RefreshLinesRequested += RefreshLines;
            }
        }

        /// <summary>Müşteri combo'su kapandıktan sonra şube combo'suna odaklanır.</summary>
        public void FocusBranch()
        {
            // Müşteri dropdown'u açıksa önce kapanmasını bekle.
            DeferFocus(CustomerCombo, DoFocusBranch);
        }

        /// <summary>
        /// Açık combo kapandıktan sonra teklif tarihi alanına odaklanır.
        /// </summary>
        public void FocusDate()
        {
            // The branch combo is checked first, but only while it is visible. The customer
            // drop-down is the fallback, and null means nothing needs to close first.
            ComboBox? openCombo = BranchCombo.IsVisible && BranchCombo.IsDropDownOpen
                ? BranchCombo
                : CustomerCombo.IsDropDownOpen ? CustomerCombo : null;

            DeferFocus(openCombo, () =>
            {
                // These checks run again after the wait, because the user may have moved into the
                // grid or reopened a combo in the meantime.
                if (DetailsDataGrid.IsKeyboardFocusWithin)
                    return;
                // Combo hâlâ açıksa odağı değiştirme.
                if (CustomerCombo.IsDropDownOpen ||
                    (BranchCombo.IsVisible && BranchCombo.IsDropDownOpen))
                    return;
                if (!FocusChainBehavior.IsComboTextResolved(CustomerCombo))
                    return;
                FocusChainBehavior.FocusElement(QuotationDatePicker);
            });
        }

        /// <summary>
        /// Başlık alanlarının odak zinciri tamamlanınca kalem girişine geçer.
        /// </summary>
        private void Header_ChainCompleted(object sender, RoutedEventArgs e) =>
            FocusProductEntry();

        /// <summary>
        /// Runs later on the Dispatcher. The empty catch keeps a failed focus attempt from escaping
        /// the queued callback.
        /// </summary>
        private void DoFocusBranch()
        {
            try
            {
                // Kalem ızgarası odaktaysa veya müşteri combo'su açıksa odağı değiştirme.
                if (DetailsDataGrid.IsKeyboardFocusWithin || CustomerCombo.IsDropDownOpen)
                    return;
                if (!FocusChainBehavior.IsComboTextResolved(CustomerCombo))
                    return;

                if (!BranchCombo.IsVisible)
                    return;

                BranchCombo.Focus();
                // After the combo itself, its inner TextBox is focused so that typing goes
                // straight into the search text.
                var tb = VisualTreeUtils.FindVisualChild<TextBox>(BranchCombo);
                tb?.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Satırlar yeniden üretildiğinde çağrılır.
        /// Açık düzenleme varken yalnızca görünür hücreler tazelenir.
        /// </summary>
        private void RefreshLines()
        {
            try
            {
                // Items.Refresh is not allowed while an edit transaction is open, so while an
                // editor sits on a row still in the list, only the visible cells are refreshed.
                if (_izgara.AcikDuzenlemeVar && DetailsDataGrid.Items.Contains(_izgara.AcikDuzenlemeSatiri))
                    KalemIzgarasiBehavior.GorunurSatirHucreleriniTazele(DetailsDataGrid);
                else
                    DetailsDataGrid.Items.Refresh();
            }
            catch { /* yeniden üretim sırasında geçici değer */ }
        }

        public void FocusProductEntry()
        {
            // Açık combo varsa kapanmasını bekle.
            ComboBox? openCombo = BranchCombo.IsVisible && BranchCombo.IsDropDownOpen
                ? BranchCombo
                : CustomerCombo.IsDropDownOpen ? CustomerCombo : null;

            DeferFocus(openCombo, DoFocusProductEntry);
        }

        /// <summary>
        /// Combo açıksa kapanmasını bekler, ardından odak eylemini arka plan önceliğiyle çalıştırır.
        /// </summary>
        private void DeferFocus(ComboBox? src, Action focusAction)
        {
            // A null source or an already closed combo falls through and queues the action at
            // once.
            if (src is { IsDropDownOpen: true })
            {
                void OnClosed(object? s, EventArgs e)
                {
                    // The handler removes itself, so it runs only once. Each call while the combo
                    // is open adds its own handler, and every queued action runs after the close.
                    src.DropDownClosed -= OnClosed;
                    // Background priority is below Input and Render, so the closing combo finishes
                    // its own focus handling before this action moves focus.
                    Dispatcher.BeginInvoke(focusAction, DispatcherPriority.Background);
                }
                src.DropDownClosed += OnClosed;
                return;
            }

            Dispatcher.BeginInvoke(focusAction, DispatcherPriority.Background);
        }

        /// <summary>
        /// İlk boş şablon satırının Ürün hücresini düzenlemeye açar ve içindeki metin kutusuna odaklanır.
        /// </summary>
        private void DoFocusProductEntry()
        {
            try
            {
                // İlk boş şablon satırı
                SalesQuotationDetail? template = null;
                // The template is the first row with ProductId 0. For rows with product ids 12, 0,
                // 0, the second row is chosen.
                foreach (var item in DetailsDataGrid.Items)
                {
                    if (item is SalesQuotationDetail d && d.ProductId == 0)
                    {
                        template = d;
                        break;
                    }
                }

                if (template == null)
                    return;

                var col = ProductColumn;
                if (col == null)
                    return;

                // BeginEdit edits the current cell, so the current cell and the selection must be
                // set before it.
                DetailsDataGrid.CurrentCell = new DataGridCellInfo(template, col);
                DetailsDataGrid.SelectedItem = template;
                DetailsDataGrid.ScrollIntoView(template, col);
                DetailsDataGrid.BeginEdit();

                // The editing template exists only after BeginEdit has been processed, so the cell
                // to ComboBox to TextBox lookup is deferred. If any step is missing, nothing is
                // focused.
                this.Dispatcher.BeginInvoke(() =>
                {
                    var cell = col.GetCellContent(template);
                    var combo = cell != null ? VisualTreeUtils.FindVisualChild<ComboBox>(cell) : null;
                    var tb = combo != null ? VisualTreeUtils.FindVisualChild<TextBox>(combo) : null;
                    if (tb == null) return;
                    tb.Focus();
                }, DispatcherPriority.Input);
            }
            catch { /* Boş kalem şablonu henüz yenileniyor olabilir */ }
        }

        // -------------------------------------------------------------
        // Izgara olayları
        // -------------------------------------------------------------
        private void Izgara_HucreDuzenlenebilirMi(object? sender, KalemHucreSorguEventArgs e)
        {
            // Ürünü seçilmiş satırda Ürün hücresi düzenlenmez.
            if (e.Kolon == ProductColumn)
            {
                // Setting Iptal blocks editing of the product once one is chosen. Template rows
                // with ProductId 0 stay editable.
                if (e.Satir is SalesQuotationDetail row && row.ProductId > 0)
                    e.Iptal = true;
            }
        }

        private void Izgara_HucreCommitEdildi(object? sender, KalemHucreEventArgs e)
        {
            if (e.Satir is not SalesQuotationDetail row)
                return;

            if (DataContext is not CreateSalesQuotationViewModel vm)
                return;

            // Only the case-quantity and extra-quantity columns change Quantity here.
            var editedCase  = e.Kolon == CaseQtyColumn || e.Kolon == ExtraQtyColumn;

            // Ürün hücresi: ürün seçildiğinde
            if (e.Kolon == ProductColumn && row.ProductId > 0)
            {
                // Aynı ürün başka satırda varsa birleştirilir.
                if (vm.TryMergeDuplicateLine(row))
                    return;

                // Reached only when no other row already holds this product to merge into.
                vm.ApplyProductToLine(row, null, isProductChange: true);
                return;
            }

            // Miktar değişmeden önceki değer
            var oldQty = row.Quantity;

            // The old Quantity is captured just before this overwrite for the price refresh. For
            // example, 3 cases of 12 units plus 5 extra gives 41. A null CaseQuantity counts as 0
            // and a null UnitsPerCase as 1.
            if (editedCase)
                row.Quantity = row.CaseQuantity.GetValueOrDefault() * (row.UnitsPerCase ?? 1) + row.ExtraQuantity;

            // Tax is charged on the discounted amount. With Quantity 10 and UnitPrice 20, t is
            // 200. A 10% discount gives 20, 20% tax on the remaining 180 gives 36, and LineTotal
            // is 216.
            decimal t = row.Quantity * row.UnitPrice;
            row.DiscountAmount = t * (row.DiscountPercent / 100m);
            row.TaxAmount      = (t - row.DiscountAmount) * (row.TaxRate / 100m);
            row.LineTotal      = t - row.DiscountAmount + row.TaxAmount;

            // Koli/ek adet değiştiğinde fiyat yeni miktara göre yenilenir.
            if (editedCase)
                vm.RefreshLinePriceForQuantity(row, oldQty);
        }

        private void Izgara_TazelemeTamamlandi(object? sender, KalemHucreEventArgs e)
        {
            if (DataContext is CreateSalesQuotationViewModel vm)
            {
                // After the grid finishes refreshing, the totals are re-announced and a trailing
                // empty template row is made sure of.
                vm.NotifyTotalsChanged();
                vm.EnsureTemplateRowAfterEdit();
            }
        }

        /// <summary>
        /// Enter/Tab ile düzenlenebilir hücreler arasında gezinir; Ürün hücresinde vurgulanan öğeyi seçer.
        /// </summary>
        private void DetailsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys, and Enter/Tab outside a cell, keep the DataGrid's default handling.
            if (e.Key != Key.Enter && e.Key != Key.Tab) return;
            if (sender is not DataGrid dg) return;
            if (dg.CurrentCell.Column == null) return;

            // Ürün hücresinde vurgulanan ya da tek eşleşen öğe seçilir.
            if (dg.CurrentCell.Column == ProductColumn)
            {
                // For the product cell, the item to pick is chosen in this order: the highlighted
                // item of the open list, then the current SelectedItem, then the only item when
                // search text is present.
                if (dg.CurrentCell.Column.GetCellContent(dg.CurrentCell.Item) is FrameworkElement cell
                    && VisualTreeUtils.FindVisualChild<ComboBox>(cell) is { } combo)
                {
                    var searchText = VisualTreeUtils.FindVisualChild<TextBox>(combo)?.Text;
                    bool textMatchesSomething = !string.IsNullOrWhiteSpace(searchText);

                    object? highlightedItem = combo.IsDropDownOpen ? GetHighlightedItem(combo) : null;
                    if (highlightedItem == null)
                        highlightedItem = combo.SelectedItem;
                    if (highlightedItem == null && textMatchesSomething && combo.Items.Count == 1)
                        highlightedItem = combo.Items[0];

                    if (highlightedItem != null)
                    {
                        if (!Equals(highlightedItem, combo.SelectedItem))
                        {
                            combo.SelectedItem = highlightedItem;
                            // UpdateSource writes SelectedValue to its source right away, so the
                            // bound value is set before the commits below.
                            combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                        }

                        combo.IsDropDownOpen = false;
                    }
                    else
                    {
                        // Seçilecek öğe yok — arama metni varsa listeyi aç, hücrede kal.
                        if (textMatchesSomething)
                            combo.IsDropDownOpen = true;
                        // Handling the key keeps Enter/Tab from leaving the cell while no product
                        // has been chosen.
                        e.Handled = true;
                        return;
                    }
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Açık combo'da Enter seçimi combo'ya bırakılır.
                if (Keyboard.FocusedElement is ComboBox edComb && edComb.IsDropDownOpen)
                    return;
            }

            // The product column is excluded here. It is only targeted directly, for template
            // rows.
            var editable = DuzenlenebilirKolonlar();
            if (editable.Count == 0) return;

            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Navigation follows DisplayIndex, so it matches the visible column order even after
            // columns are reordered.
            int displayIndex = dg.CurrentCell.Column.DisplayIndex;
            int rowIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
            if (rowIndex < 0) return;

            int targetRow = rowIndex;
            DataGridColumn? targetCol;

            if (shift)
            {
                targetCol = editable.LastOrDefault(c => c.DisplayIndex < displayIndex);
                if (targetCol == null)
                {
                    // Bir önceki satırın son düzenlenebilir hücresi
                    targetRow = rowIndex - 1;
                    // On the first row with no earlier editable column, the method returns without
                    // handling the key, so the grid's default behavior runs.
                    if (targetRow < 0) return;
                    targetCol = editable[^1];
                }
            }
            else
            {
                // For editable display indices 3, 5 and 7, a current index of 5 goes to 7, and 7
                // wraps to the next row.
                targetCol = editable.FirstOrDefault(c => c.DisplayIndex > displayIndex);
                if (targetCol == null)
                {
                    // Sonraki satır; son satırdaysa yeni şablon satırı üretilir.
                    targetRow = rowIndex + 1;
                    if (targetRow >= dg.Items.Count)
                    {
                        if (DataContext is CreateSalesQuotationViewModel vm2)
                            vm2.EnsureTemplateRowAfterEdit();

                        // The count is checked again because EnsureTemplateRowAfterEdit may or may
                        // not have appended a row.
                        if (targetRow >= dg.Items.Count) return;
                    }

                    // An empty template row starts at the product column, and other rows start at
                    // their first editable column.
                    targetCol = dg.Items[targetRow] is SalesQuotationDetail r && r.ProductId == 0
                        ? ProductColumn
                        : editable[0];
                }
            }

            if (targetCol == null) return;

            // The shared grid state is told a navigation is under way while the commits and the
            // refocus below run.
            _izgara.GeziniyorMu = true;

            dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            // Committing the row ends the edit transaction, which the Items.Refresh queued below
            // needs.
            dg.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            int capturedRow = targetRow;
            DataGridColumn capturedCol = targetCol;
            // ContextIdle lets the commits and bindings settle first. Then three queued stages
            // follow: refresh and select, BeginEdit, and focus the editor.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    dg.Items.Refresh();
                    // The row index is checked again because the refresh may have shrunk the list.
                    if (capturedRow < dg.Items.Count)
                    {
                        var item = dg.Items[capturedRow];
                        dg.CurrentCell = new DataGridCellInfo(item, capturedCol);
                        dg.SelectedItem = item;
                        dg.ScrollIntoView(item, capturedCol);

                        this.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                dg.BeginEdit();

                                this.Dispatcher.BeginInvoke(() =>
                                {
                                    // If the editor already has a TextBox or ComboBox focused,
                                    // focus is left as it is.
                                    if (Keyboard.FocusedElement is not TextBox
                                        && Keyboard.FocusedElement is not ComboBox)
                                    {
                                        var cell = capturedCol.GetCellContent(dg.Items[capturedRow]);
                                        if (cell != null)
                                        {
                                            var comboInCell = VisualTreeUtils.FindVisualChild<ComboBox>(cell);
                                            if (comboInCell != null)
                                            {
                                                // Combo'nun metin kutusuna, yoksa combo'nun kendisine odaklan.
                                                var compTb = VisualTreeUtils.FindVisualChild<TextBox>(comboInCell);
                                                if (compTb != null)
                                                    compTb.Focus();
                                                else
                                                    comboInCell.Focus();
                                                _izgara.GeziniyorMu = false;
                                                return;
                                            }
                                            var tb = VisualTreeUtils.FindVisualChild<TextBox>(cell);
                                            if (tb != null)
                                            {
                                                tb.Focus();
                                                // Selecting all the text means typing replaces the
                                                // existing value.
                                                tb.SelectAll();
                                            }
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
                    else
                    {
                        _izgara.GeziniyorMu = false;
                    }
                }
                catch
                {
                    _izgara.GeziniyorMu = false;
                }
            }, DispatcherPriority.ContextIdle);

            // Marking the key handled stops the DataGrid's own Enter/Tab movement from running as
            // well.
            e.Handled = true;
        }

        /// <summary>
        /// Açık combo listesinde vurgulanan ya da klavye odağındaki öğeyi döndürür.
        /// </summary>
        private static object? GetHighlightedItem(ComboBox combo)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Items with no generated container, such as virtualized ones, are skipped. The
                // first highlighted or keyboard-focused item wins.
                if (combo.ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem ci
                    && (ci.IsHighlighted || ci.IsKeyboardFocused))
                {
                    return combo.Items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Visible editable columns other than the product column, sorted by DisplayIndex to match
        /// on-screen order.
        /// </summary>
        private List<DataGridColumn> DuzenlenebilirKolonlar() =>
            DetailsDataGrid.Columns
                .Where(c => KalemIzgarasiBehavior.GetIsEditable(c)
                         && !KalemIzgarasiBehavior.GetIsProductColumn(c)
                         && c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();

    }
}
