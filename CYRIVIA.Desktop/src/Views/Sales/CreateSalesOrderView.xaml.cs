using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class CreateSalesOrderView : UserControl
{
    private readonly KalemIzgarasiDurumu _izgara;

    public CreateSalesOrderView()
    {
        InitializeComponent();
        // The grid state is fetched once, and these handlers stay attached for the lifetime of the
        // view.
        _izgara = KalemIzgarasiBehavior.Durum(DetailsDataGrid);
        _izgara.HucreDuzenlenebilirMi += Izgara_HucreDuzenlenebilirMi;
        _izgara.HucreCommitEdildi += Izgara_HucreCommitEdildi;
        _izgara.TazelemeTamamlandi += Izgara_TazelemeTamamlandi;

        DataContextChanged += OnDataContextChanged;

        Loaded += async (_, _) =>
        {
            // Customer focus is set before the view model's load work is awaited, so it does not
            // wait for that work to finish.
            if (CustomerCombo.IsEnabled && CustomerCombo.IsVisible)
            {
                FocusChainBehavior.FocusElement(CustomerCombo);
            }

            if (DataContext is CreateSalesOrderViewModel vm)
            {
                await vm.OnViewLoadedAsync();
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is unsubscribed so its requests no longer move focus in this view and
        // handlers are not attached twice.
        if (e.OldValue is CreateSalesOrderViewModel oldVm)
        {
            oldVm.FocusProductEntryRequested -= FocusProductEntry;
            oldVm.FocusBranchRequested -= FocusBranch;
            oldVm.FocusOrderDateRequested -= FocusOrderDate;
            oldVm.RefreshLinesRequested -= RefreshLines;
        }

        if (e.NewValue is CreateSalesOrderViewModel newVm)
        {
            newVm.FocusProductEntryRequested += FocusProductEntry;
            newVm.FocusBranchRequested += FocusBranch;
            newVm.FocusOrderDateRequested += FocusOrderDate;
            newVm.RefreshLinesRequested += RefreshLines;
        }
    }

    /// <summary>Cari seçildikten sonra şube alanına odak — açılan seçim listesi kapanmadan çalışmaması için ertelenir.</summary>
    public void FocusBranch()
    {
        DeferFocus(CustomerCombo, DoFocusBranch);
    }

    /// <summary>Sipariş formunda zincirin 3. adımı: cari + şube (varsa) seçiliyse tarih alanına geç. Liste açıksa/seçim henüz çözülmemişse takı.</summary>
    public void FocusOrderDate()
    {
        // An open branch dropdown takes precedence over the customer dropdown. If neither is open,
        // focus is applied without waiting.
        var focusSource = BranchCombo.IsVisible && BranchCombo.IsDropDownOpen ? BranchCombo :
                          CustomerCombo.IsDropDownOpen ? CustomerCombo : null;

        DeferFocus(focusSource, () =>
        {
            // These checks run when the deferred action executes, not when it was scheduled. Focus
            // is not taken from the grid if the user is already there, and not moved while a list
            // is open or the customer text is unresolved.
            if (DetailsDataGrid.IsKeyboardFocusWithin) return;
            if (CustomerCombo.IsDropDownOpen || (BranchCombo.IsVisible && BranchCombo.IsDropDownOpen)) return;
            if (!FocusChainBehavior.IsComboTextResolved(CustomerCombo)) return;
            FocusChainBehavior.FocusElement(OrderDatePicker);
        });
    }

    private void Header_ChainCompleted(object sender, RoutedEventArgs e)
    {
        // Yedek yol — normalde CreateSalesOrderViewModel.FocusProductEntryRequested
        // event'i üzerinden FocusProductEntry() çağrılır; bu handler geriye dönük güvenlik için.
        FocusProductEntry();
    }

    private void DoFocusBranch()
    {
        try
        {
            // Same run-time guards as for the date field. The branch step is skipped when the
            // branch combo is hidden.
            if (DetailsDataGrid.IsKeyboardFocusWithin) return;
            if (CustomerCombo.IsDropDownOpen) return;
            if (!FocusChainBehavior.IsComboTextResolved(CustomerCombo)) return;
            if (!BranchCombo.IsVisible) return;

            BranchCombo.Focus();

            // Editable ComboBox — TextBox'ı da doğrudan focus et.
            var textBox = CYRIVIA.Desktop.Helpers.VisualTreeUtils.FindVisualChild<TextBox>(BranchCombo);
            textBox?.Focus();
        }
        catch { }
    }

    /// <summary>Focus'u şu an açık olan ComboBox dropdown'ı kapanana kadar bekleyip uygular.</summary>
    private void DeferFocus(ComboBox? src, System.Action focusAction)
    {
        // The close handler removes itself, so it fires once. If the dropdown never closes, the
        // action never runs.
        if (src != null && src.IsDropDownOpen)
        {
            void OnClosed(object? s, System.EventArgs e)
            {
                src.DropDownClosed -= OnClosed;
                // Both paths apply focus at Background priority, after the popup has closed and
                // the current input has finished.
                Dispatcher.BeginInvoke(focusAction, System.Windows.Threading.DispatcherPriority.Background);
            }
            src.DropDownClosed += OnClosed;
            return;
        }

        // Popup zaten kapalıysa: Background önceliğiyle odak bir tick sonra.
        Dispatcher.BeginInvoke(focusAction, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>ViewModel stok yenilemesi tamamlandığında DataGrid satırlarını tazele.</summary>
    private void RefreshLines() => _izgara.SatirlariTazele();

    public void FocusProductEntry()
    {
        // Şube/cari combobox'ının açık dropdown'u varsa popup kapanıyor.
        // Popup animasyonu sırasında odak yarışı kaybediyor, bu yüzden defer et.
        ComboBox? comboSrc = null;

        if (BranchCombo.IsVisible && BranchCombo.IsDropDownOpen)
            comboSrc = BranchCombo;
        else if (CustomerCombo.IsDropDownOpen)
            comboSrc = CustomerCombo;

        DeferFocus(comboSrc, DoFocusProductEntry);
    }

    private void DoFocusProductEntry()
    {
        try
        {
            var dg = DetailsDataGrid;

            // Grid'deki ilk boş satırı bul (ObservableCollection içindeki instance)
            SalesOrderDetail? template = null;
            foreach (var item in dg.Items)
            {
                // The target is the first row with no product. If every row has one, nothing is
                // focused.
                if (item is SalesOrderDetail d && d.ProductId == 0)
                {
                    template = d;
                    break;
                }
            }
            if (template == null) return;

            // Kolon ref'ini önceden al — VirtualizingPanel (boş listede aktif) container'ı
            // scroll işlemi sırasında geri dönüştürebilir; asenkron callback'te Columns[0] yerine
            // bu ref'i kullanmak hem sıra kayması hem de "Cell is not based on a known column" hatasını önler.
            if (ProductColumn is not DataGridTemplateColumn col) return;

            // Düzenleme moduna geç (sync, Render kuyruğunu atma)
            dg.CurrentCell = new DataGridCellInfo(template, col);
            dg.SelectedItem = template;
            dg.ScrollIntoView(template, col);
            dg.BeginEdit();

            // ContentPresenter henüz generate edilmediyse Input önceliği bekle ve ComboBox'ı focus'la.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var cell = col.GetCellContent(template);
                var combo = cell != null ? CYRIVIA.Desktop.Helpers.VisualTreeUtils.FindVisualChild<ComboBox>(cell) : null;
                var textBox = combo != null ? CYRIVIA.Desktop.Helpers.VisualTreeUtils.FindVisualChild<TextBox>(combo) : null;
                if (textBox is null) return;
                textBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch { }
    }

    // ─── Excel-benzeri keşif izgarası event'leri ──────────────────────────────
    //
    // Yalnızca özgü VM davranışı olanlar:
    //   • Ürün hücresinin manuel düzenlenememesi
    //   • Ürün girildikten sonra satır tekilleştirme + fiyat/iskonto çıkarımı
    //   • Koli/ekstra adet değişince sipariş miktarının yeniden hesabı
    //   • Tazeleme sonrası toplam hesabı
    // Yazmadan yalnızca-oku davranış (toplu yapıştırma, Del ile sil/boş tut) KalemIzgarasiBehavior'dadır.

    private void Izgara_HucreDuzenlenebilirMi(object? sender, KalemHucreSorguEventArgs e)
    {
        // Ürün hücresini asla manuel düzenlemeye açma — yalnızca dropdown seçimi.
        if (e.Kolon == ProductColumn && e.Satir is SalesOrderDetail { ProductId: > 0 })
            e.Iptal = true;
    }

    private void Izgara_HucreCommitEdildi(object? sender, KalemHucreEventArgs e)
    {
        if (e.Satir is not SalesOrderDetail line) return;

        // Ürün hücresi düzenlendi (yaz / toplu yapıştır / dropdown / gez) → tekilleştir + fiyat/iskonto çıkar.
        if (e.Kolon == ProductColumn && line.ProductId > 0)
        {
            // When the line was merged into an existing one, product, price and discount are not
            // applied again.
            if (DataContext is CreateSalesOrderViewModel vm && !vm.TryMergeDuplicateLine(line))
            {
                vm.ApplyProductToLine(line);
                // Not awaited. The handler returns before pricing and discount finish.
                _ = vm.ApplyServicePriceAndDiscountAsync(line);
            }
        }

        // Koli / ekstra adet düzenlendi → sipariş miktarını yeniden hesapla + iskontoyu tazele.
        if (e.Kolon == CaseQtyColumn || e.Kolon == ExtraQtyColumn)
        {
            if (DataContext is CreateSalesOrderViewModel qtyVm)
            {
                // Captured before the overwrite so the discount refresh can compare the old
                // quantity with the new one.
                var oncekiMiktar = line.OrderedQuantity;
                // Missing case count counts as 0 and missing units-per-case as 1. For example, 3
                // cases of 12 plus 5 extra gives 3 × 12 + 5 = 41. With no case count, only the
                // extra quantity remains.
                line.OrderedQuantity = line.CaseQuantity.GetValueOrDefault() * line.UnitsPerCase.GetValueOrDefault(1) + line.ExtraQuantity;
                qtyVm.RefreshLineDiscountForQuantity(line, oncekiMiktar);
            }
        }
    }

    private void Izgara_TazelemeTamamlandi(object? sender, KalemHucreEventArgs e)
    {
        // After a grid refresh, totals are recalculated and the template row is restored if
        // needed.
        if (DataContext is CreateSalesOrderViewModel vm)
        {
            vm.NotifyTotalsChanged();
            vm.EnsureTemplateRowAfterEdit();
        }
    }

    // ─── Klavye navigasyonu ───────────────────────────────────────────────────

    private System.Collections.Generic.List<DataGridColumn> DuzenlenebilirKolonlar()
    {
        // The product column is excluded because it is reached only on empty rows. Sorting by
        // DisplayIndex follows the on-screen order even after columns are reordered.
        return DetailsDataGrid.Columns
            .Where(c => KalemIzgarasiBehavior.GetIsEditable(c) && !KalemIzgarasiBehavior.GetIsProductColumn(c) && c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
    }

    private void DetailsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab && e.Key != Key.Enter) return;
        if (sender is not DataGrid dg) return;
        // CurrentCell has no column until editing starts, so navigation has no reference point
        // yet.
        if (dg.CurrentCell.Column == null) return; // before BeginEdit

        // ── Ürün ComboBox özel yapısı ──────────────────────────────────────────
        // Enter/Tab → kullanıcının vurguladığı veya seçili veya tek eşleşmeli ürünü uygula.
        // ERP davranışı: tip-et + Tab yeterliydi; arada ok tuşu/Enter gerektiriyordu.
        if (dg.CurrentCell.Column == ProductColumn)
        {
            var container = dg.CurrentCell.Column.GetCellContent(dg.CurrentCell.Item);
            if (container != null &&
                CYRIVIA.Desktop.Helpers.VisualTreeUtils.FindVisualChild<ComboBox>(container) is ComboBox combo)
            {
                // True when the combo's text box holds non-blank search text.
                var hasArama = !string.IsNullOrWhiteSpace(CYRIVIA.Desktop.Helpers.VisualTreeUtils.FindVisualChild<TextBox>(combo)?.Text);

                // 1) Ok tuşlarıyla vurgulanan öğe (dropdown açıkken)
                var targetItem = combo.IsDropDownOpen ? GetHighlightedItem(combo) : null;

                // 2) Yoksa: zaten seçili öğe (sadece ok yapılmadan tuşlanmış + Enter)
                targetItem ??= combo.SelectedItem;

                // 3) Yoksa: arama metni var ve liste tam tek öğe → onu uygula (tek eşleşmede).
                if (targetItem == null && hasArama && combo.Items.Count == 1)
                    targetItem = combo.Items[0];

                if (targetItem != null)
                {
                    // Selection is only written when it differs. UpdateSource pushes SelectedValue
                    // to the line now, before the commit below runs.
                    if (!Equals(targetItem, combo.SelectedItem))
                    {
                        combo.SelectedItem = targetItem;
                        combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                    }
                    combo.IsDropDownOpen = false;
                    // Aşağıdaki grid navigasyon mantığı: satır başka bir hücreye taşır, ComboBox ekrandan gider.
                }
                else
                {
                    // Hiçbir seçim yok.
                    // - Arama metni varsa: focus'a değil, suggest listesine dönelim.
                    // - Metni hiç yazılmamışsa: TextBox focus'unu koru (dropdown'da null seçilmiş state).
                    if (hasArama)
                        combo.IsDropDownOpen = true;   // dropdown aç → suggest tetiklenir

                    // With nothing to apply, the key is swallowed and focus stays in the product
                    // cell.
                    e.Handled = true;
                    return;
                }
            }
        }
        else if (e.Key == Key.Enter)
        {
            // Ürün hücresi dışında odaktaki ComboBox'ın listesi açıksa Enter'i combo'ya bırak.
            if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true })
                return;
        }

        // İzgara içi geçiş
        var duzenlenebilirKolonlar = DuzenlenebilirKolonlar();
        // With no editable columns, Tab/Enter fall through to the grid's default behaviour.
        if (duzenlenebilirKolonlar.Count == 0) return;

        bool shiftBasili = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        int gecerliGoruntulenenSira = dg.CurrentCell.Column.DisplayIndex;
        int satirIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
        // The current item is no longer in the list, so there is nowhere to navigate from.
        if (satirIndex < 0) return;

        int hedefSatirIndex = satirIndex;
        DataGridColumn? hedefKolon;

        if (shiftBasili)
        {
            hedefKolon = duzenlenebilirKolonlar
                .LastOrDefault(c => c.DisplayIndex < gecerliGoruntulenenSira);
            if (hedefKolon == null)
            {
                hedefSatirIndex = satirIndex - 1;
                // Shift+Tab from the first editable cell of the first row is left unhandled, so
                // default key handling applies.
                if (hedefSatirIndex < 0) return;
                hedefKolon = duzenlenebilirKolonlar[^1];
            }
        }
        else
        {
            hedefKolon = duzenlenebilirKolonlar
                .FirstOrDefault(c => c.DisplayIndex > gecerliGoruntulenenSira);
            if (hedefKolon == null)
            {
                hedefSatirIndex = satirIndex + 1;
                if (hedefSatirIndex >= dg.Items.Count)
                {
                    // On the last row, a new row may be added here. The count is checked again
                    // because nothing may have been added.
                    if (DataContext is CreateSalesOrderViewModel vm)
                        vm.EnsureTemplateRowAfterEdit();

                    if (hedefSatirIndex >= dg.Items.Count) return;
                }
                // An empty row (ProductId 0) is entered at the product cell. A filled row is
                // entered at the first editable column.
                hedefKolon = (dg.Items[hedefSatirIndex] as CYRIVIA.Domain.Entities.Sales.SalesOrderDetail)?.ProductId == 0
                    ? ProductColumn
                    : duzenlenebilirKolonlar[0];
            }
        }

        if (hedefKolon == null) return;

        // Commit düzenlemesinin sonucunu izgara VM'ine (ve toplamlara) yay.
        _izgara.GeziniyorMu = true;
        // Cell edit is committed before the row edit so the row commit includes the cell's new
        // value.
        dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        dg.CommitEdit(DataGridEditingUnit.Row,  exitEditingMode: true);

        int  hedefSatirIdx = hedefSatirIndex;
        DataGridColumn hedefKol = hedefKolon;

        // Keypress handling bittikten sonra yeni hücreyi düzenlemeye al ve bayrağı
        // indir — WPF'in VirtualizingStackPanel'i bayrağı bırakılırken boş placeholder
        // container'a geri dönüştürmesin.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            try
            {
                dg.Items.Refresh();
                // Items.Refresh may have changed the row count, so the target index is checked
                // again.
                if (hedefSatirIdx < dg.Items.Count)
                {
                    var hedefSatir = dg.Items[hedefSatirIdx];
                    dg.CurrentCell = new DataGridCellInfo(hedefSatir, hedefKol);
                    dg.SelectedItem = hedefSatir;
                    dg.ScrollIntoView(hedefSatir, hedefKol);

                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try
                        {
                            dg.BeginEdit();

                            // Render sonrası editör container'ını bul ve ilk hücreyi focusla.
                            // Input önceliği kullanıyoruz ki editor template'i oturmadan
                            // erken focus denemeleri olmasın.
                            Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                // If the editing template already put focus into a TextBox or
                                // ComboBox, it is left there.
                                if (Keyboard.FocusedElement is not TextBox &&
                                    Keyboard.FocusedElement is not ComboBox)
                                {
                                    var container = hedefKol.GetCellContent(dg.Items[hedefSatirIdx]);
                                    if (container != null)
                                    {
                                        // Hedef ComboBox ise önce içindeki TextBox'ı, yoksa combo'yu focusla.
                                        var combo = VisualTreeUtils.FindVisualChild<ComboBox>(container);
                                        if (combo != null)
                                        {
                                            var comboTextBox = VisualTreeUtils.FindVisualChild<TextBox>(combo);
                                            if (comboTextBox != null) comboTextBox.Focus();
                                            else combo.Focus();
                                            _izgara.GeziniyorMu = false;
                                            return;
                                        }

                                        var textBox = VisualTreeUtils.FindVisualChild<TextBox>(container);
                                        if (textBox != null)
                                        {
                                            textBox.Focus();
                                            // Selects the whole value so typing replaces it
                                            // instead of appending.
                                            textBox.SelectAll();
                                        }
                                    }
                                }
                                _izgara.GeziniyorMu = false;
                            }), System.Windows.Threading.DispatcherPriority.Input);
                        }
                        catch { _izgara.GeziniyorMu = false; }
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    _izgara.GeziniyorMu = false;
                }
            }
            catch { _izgara.GeziniyorMu = false; }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);

        e.Handled = true;
    }

    // ComboBox içinde klavye ile vurgulanmış öğeyi bulur
    private static object? GetHighlightedItem(ComboBox combo)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem item)
            {
                // Only realized containers are checked. Items whose container has not been
                // generated return null and are skipped.
                if (item.IsHighlighted || item.IsKeyboardFocused)
                    return combo.Items[i];
            }
        }
        return null;
    }

    private void SuccessModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CreateSalesOrderViewModel vm)
            vm.CloseSuccessModalCommand.Execute(null);
    }

    /// <summary>
    /// Marks the click as handled so it does not bubble further up the tree, for example to the
    /// overlay handler that closes the modal.
    /// </summary>
    private void SuccessModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        e.Handled = true;
}
