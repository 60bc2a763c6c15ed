using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing
{
    /// <summary>
    /// Mal Alım (Satınalma) Siparişi ekranı.
    /// Kalem satırı grid-pipeline'ı:
    /// Enter/Tab ile satır içinde soldan sağa gezinme (Shift ile geri), son
    /// düzenlenebilir kolonda Enter ile sonraki satıra (gerekirse yeni boş
    /// satıra) geçiş.
    /// Genel grid mantığı ortak <see cref="KalemIzgarasiBehavior"/> behavior'ında
    /// yaşar; bu view yalnızca iş-alanı-spesifik köprü görevi görür:
    /// ürün kolonu + birim tekrar-fiyatlandırması (ViewModel.ApplyProductToLine /
    /// ApplyUnitToLine) ve ekran başlık alanlarından ilk satıra geçiş.
    /// </summary>
    public partial class CreatePurchaseOrderView : UserControl
    {
        /// <summary>
        /// State the shared grid behavior keeps for this DataGrid; the navigation flag on it is set
        /// and cleared below.
        /// </summary>
        private readonly KalemIzgarasiDurumu _izgara;

        public CreatePurchaseOrderView()
        {
            InitializeComponent();
            // Must run after InitializeComponent, since DetailsDataGrid and the columns exist only
            // from then on.
            _izgara = KalemIzgarasiBehavior.Durum(DetailsDataGrid);
            _izgara.HucreDuzenlenebilirMi += Izgara_HucreDuzenlenebilirMi;
            _izgara.HucreCommitEdildi += Izgara_HucreCommitEdildi;
            _izgara.TazelemeTamamlandi += Izgara_TazelemeTamamlandi;
            // view yüklendiğinde tedarikçi combosuna odakla.
            Loaded += (_, _) =>
            {
                // Focus is only moved when the combo can take it; otherwise focus is left as it
                // is.
                if (SupplierCombo.IsEnabled && SupplierCombo.IsVisible)
                    FocusChainBehavior.FocusElement(SupplierCombo);
            };
        }

        /// <summary>
        /// Ekran başlık alanlarının odak zinciri tamamlandığında sipariş
        /// kalemlerine geçiş: ilk boş ürün satırının ürün kolonunda düzenleme
        /// başlatılır ve imleç ürün combosundaki metin kutusuna gider.
        /// </summary>
        private void Header_ChainCompleted(object sender, RoutedEventArgs e)
        {
            try
            {
                var grid = DetailsDataGrid;
                // The first row with ProductId 0 is treated as the empty entry row; if there is
                // none, nothing happens.
                PurchaseOrderLineItem? template = null;
                foreach (var obj in grid.Items)
                    if (obj is PurchaseOrderLineItem li && li.ProductId == 0) { template = li; break; }
                if (template == null) return;

                var col = ProductColumn;
                if (col == null) return;

                grid.CurrentCell = new DataGridCellInfo(template, col);
                grid.SelectedItem = template;
                grid.ScrollIntoView(template, col);
                grid.BeginEdit();

                // Düzenleme cell content'ı üretmiş olmalı — imleç ürün combodaki
                // metin TextBox'a gitmeli ki klavyeden hemen aramaya başlanabilsin.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs at Input priority, after BeginEdit has had time to build the editing
                    // content; if the content, combo or text box is missing, focus stays where it
                    // was.
                    var content = col.GetCellContent(template);
                    var combo = content != null ? FindVisualChild<ComboBox>(content) : null;
                    var editTb = combo != null ? FindVisualChild<TextBox>(combo) : null;
                    editTb?.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            catch { /* arayüz köprüsü hataları kritik değil */ }
        }

        // ProductId>0 (seçili) ürün kolonu düzenlenemez — ürünü değiştirmek
        // çöp kutusu ile satırı silmekten geçer (kalemin kimliği sabit).
        private void Izgara_HucreDuzenlenebilirMi(object? sender, KalemHucreSorguEventArgs e)
        {
            // Cancelling here keeps the product of an already chosen line from being changed in
            // place.
            if (e.Kolon == ProductColumn && e.Satir is PurchaseOrderLineItem li && li.ProductId > 0)
                e.Iptal = true;
        }

        private void Izgara_HucreCommitEdildi(object? sender, KalemHucreEventArgs e)
        {
            // Rows of any other type and views without this ViewModel are ignored.
            if (!(e.Satir is PurchaseOrderLineItem line)) return;
            if (DataContext is not CreatePurchaseOrderViewModel vm) return;

            // Ürün kolonundan arama kutusunda seçilen yeni ürünün bilgilerini
            // yüklemek gerekir: ApplyProductToLine.
            if (e.Kolon == ProductColumn && line.ProductId > 0)
                vm.ApplyProductToLine(line);
            // Birim değişimi → bu ürünün o ölçüsüne göre satınalma fiyatı.
            if (e.Kolon == UnitColumn)
                vm.ApplyUnitToLine(line);
        }

        private void Izgara_TazelemeTamamlandi(object? sender, KalemHucreEventArgs e)
        {
            if (DataContext is CreatePurchaseOrderViewModel vm)
            {
                // Runs once the grid refresh is done, so totals see the committed values and an
                // empty row is kept at the end.
                vm.NotifyTotalsChanged();
                vm.EnsureTemplateRowAfterEdit();
            }
        }

        // Düzenlenebilir ürün-dışı kolonlar, DisplayIndex (kullanıcı sırası)
        // ile sıralı — Enter/Tab bu sıraya göre ilerler.
        // Gizli kolonlar atlanır.
        private System.Collections.Generic.List<DataGridColumn> DuzenlenebilirKolonlar()
        {
            // An empty result makes PreviewKeyDown leave the key to the DataGrid's own handling.
            return DetailsDataGrid.Columns
                .Where(c => KalemIzgarasiBehavior.GetIsEditable(c)
                            && !KalemIzgarasiBehavior.GetIsProductColumn(c)
                            && c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
        }

        // ── Enter / Tab ile hücreden hücreye ───────────
        private void DetailsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through untouched.
            if (e.Key != Key.Enter && e.Key != Key.Tab) return;
            if (!(sender is DataGrid dg)) return;
            if (dg.CurrentCell.Column == null) return;

            // Detay (gizli) alan/helper metni içindeyken satır gezintisi yapma —
            // kullanıcı oraya serbestçe girip çıkabilmeli.
            if (e.OriginalSource is DependencyObject origin && IsInRowDetails(origin))
                return;

            bool currentIsProduct = dg.CurrentCell.Column == ProductColumn;

            // Ürün kolonu (ComboBox): önce (varsa) vurgulanan dropdown öğesi,
            // yoksa seçili öğe, yoksa yazılı metne tek eşleşme seçilir.
            // Hiçbiri yoksa gezinme yapılmaz; metin varsa dropdown açılır.
            if (currentIsProduct)
            {
                if (dg.CurrentCell.Column.GetCellContent(dg.CurrentCell.Item) is FrameworkElement realizeContent
                    && FindVisualChild<ComboBox>(realizeContent) is ComboBox combo)
                {
                    var arama = FindVisualChild<TextBox>(combo)?.Text;
                    bool metinVar = !string.IsNullOrWhiteSpace(arama);

                    // Priority is the highlighted dropdown item, then the current selection, then
                    // a lone match for typed text.
                    object? secili = combo.IsDropDownOpen ? GetHighlightedItem(combo) : null;
                    secili ??= combo.SelectedItem;
                    // A single remaining item counts as a match only when text has been typed.
                    if (secili == null && metinVar && combo.Items.Count == 1)
                        secili = combo.Items[0];

                    if (secili != null)
                    {
                        // SelectedValue is pushed to the source at once, so the commit below
                        // already sees the new ProductId.
                        if (!Equals(secili, combo.SelectedItem))
                        {
                            combo.SelectedItem = secili;
                            combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                        }
                        combo.IsDropDownOpen = false;
                    }
                    else
                    {
                        if (metinVar)
                            combo.IsDropDownOpen = true;
                        // Nothing could be chosen, so the key is swallowed and the cursor stays in
                        // the product cell.
                        e.Handled = true;
                        return;
                    }
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter on an open combo in another column is left to the combo to pick its item.
                if (Keyboard.FocusedElement is ComboBox tabCombo && tabCombo.IsDropDownOpen)
                    return;
            }

            var cols = DuzenlenebilirKolonlar();
            if (cols.Count == 0) return;

            // With Shift held, movement goes to the previous editable column; from the first one
            // it goes to the last editable column of the previous row, and on the first row
            // nothing happens.
            bool ileri = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            int currentDisplayIndex = dg.CurrentCell.Column.DisplayIndex;
            int rowIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
            if (rowIndex < 0) return;

            int hedefSatir = rowIndex;
            DataGridColumn? hedefKolon;
            if (ileri)
            {
                hedefKolon = cols.LastOrDefault(c => c.DisplayIndex < currentDisplayIndex);
                if (hedefKolon == null)
                {
                    hedefSatir = rowIndex - 1;
                    if (hedefSatir < 0) return;
                    hedefKolon = cols[cols.Count - 1];
                }
            }
            else
            {
                hedefKolon = cols.FirstOrDefault(c => c.DisplayIndex > currentDisplayIndex);
                if (hedefKolon == null)
                {
                    // Past the last column the next row is used; beyond the last row the ViewModel
                    // is asked for an empty row, and if still none exists the key is not handled.
                    hedefSatir = rowIndex + 1;
                    // Son düzenlenebilir kolonda Enter: son satırdan çıkınca
                    // gerekirse yeni boş satır oluşturulur; boş satırda ürün
                    // kolonuna, dolu satırda ilk düzenlenebilir kolona gidilir.
                    if (hedefSatir >= dg.Items.Count)
                    {
                        (DataContext as CreatePurchaseOrderViewModel)?.EnsureTemplateRowAfterEdit();
                        if (hedefSatir >= dg.Items.Count) return;
                    }
                    // Example: editable columns at DisplayIndex 2, 4, 5; from 4 Enter goes to 5,
                    // from 5 to the next row's product column if that row is empty, otherwise to
                    // column 2.
                    hedefKolon = (dg.Items[hedefSatir] as PurchaseOrderLineItem)?.ProductId == 0
                                 && ProductColumn != null
                                 ? ProductColumn
                                 : cols[0];
                }
            }

            if (hedefKolon == null) return;

            // Stays true until the deferred focus steps below finish; every path, including
            // exceptions, resets it.
            _izgara.GeziniyorMu = true;
            // Düzenlenmiş hücrenin değerini modele yaz.
            dg.CommitEdit(DataGridEditingUnit.Cell, true);
            // The row edit is ended too, because Items.Refresh throws while an edit transaction is
            // open.
            dg.CommitEdit(DataGridEditingUnit.Row, true);

            // Copies captured by the deferred lambdas below.
            int targetRow = hedefSatir;
            DataGridColumn targetColumn = hedefKolon;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // ContextIdle lets the commits and bindings settle first, so the refresh shows
                    // re-priced values and any new row.
                    dg.Items.Refresh();

                    // The row may be gone after the refresh; then only the flag is cleared.
                    if (targetRow < dg.Items.Count)
                    {
                        var yeniLi = dg.Items[targetRow];
                        dg.CurrentCell = new DataGridCellInfo(yeniLi, targetColumn);
                        dg.SelectedItem = yeniLi;
                        dg.ScrollIntoView(yeniLi, targetColumn);

                        // BeginEdit waits for the new current cell to take effect, and focusing
                        // waits one more step for the editing content.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                dg.BeginEdit();

                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // If editing already put focus in a text box or combo, it is
                                    // left there.
                                    bool alreadyFocused = Keyboard.FocusedElement is TextBox ||
                                                          Keyboard.FocusedElement is ComboBox;
                                    // Combo ise içindeki TextBox'ı hedefle — hemen yazı
                                    // aranabilsin. Yoksa content'ın ilk TextBox'ına elle odakla.
                                    if (!alreadyFocused && targetColumn.GetCellContent(dg.Items[targetRow]) is FrameworkElement content)
                                    {
                                        if (FindVisualChild<ComboBox>(content) is ComboBox targetCombo)
                                        {
                                            var innerTb = FindVisualChild<TextBox>(targetCombo);
                                            if (innerTb != null) innerTb.Focus();
                                            else targetCombo.Focus();
                                            _izgara.GeziniyorMu = false;
                                            return;
                                        }

                                        if (FindVisualChild<TextBox>(content) is TextBox targetTb)
                                        {
                                            targetTb.Focus();
                                            // Selecting the text lets typing replace the old
                                            // value.
                                            targetTb.SelectAll();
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
                catch
                {
                    _izgara.GeziniyorMu = false;
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);

            // Marked handled so the DataGrid does not also move on Enter/Tab.
            e.Handled = true;
        }

        // Kaynak, bir RowDetails (gizli) alanın görsel ağacındaysa true.
        private static bool IsInRowDetails(DependencyObject d)
        {
            while (d != null)
            {
                if (d is System.Windows.Controls.Primitives.DataGridDetailsPresenter)
                    return true;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D; other elements are
                // walked through their logical parent.
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        // Açık dropdown'da vurgulanan ya da klavye odağındaki ComboBoxItem'ın verisi.
        // Hiçbiri vurgulu değilse null.
        private static object? GetHighlightedItem(ComboBox combo)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Items without a generated container are skipped.
                if (combo.ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem item &&
                    (item.IsHighlighted || item.IsKeyboardFocused))
                {
                    return combo.Items[i];
                }
            }
            return null;
        }

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject =>
            VisualTreeUtils.FindVisualChild<T>(parent);
    }
}
