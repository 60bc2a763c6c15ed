using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views;
using CYRIVIA.Desktop.Views.Sales;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel
{
    private async Task LoadCustomerThenFocusAsync(int customerId, int cascadeToken)
    {
        await LoadCustomerBranchesAsync(customerId);
        await LoadCustomerAddressesAsync(customerId, true);

        // Müşteri bu zincir tetiklendikten sonra değişmiş (hızlı tıklayan kullanıcı) →
        // ödeme koşulu/adres/fiyat sonraki müşteri zincirine bırakılır, bu eskisi artık
        // işlem yapmaz. Aksi halde iki zincir birbirini ezip fiyatlar karışabiliyordu.
        if (_customerCascade.IsStale(cascadeToken)) return;

        await AutoFillPaymentTermAsync(SelectedCustomer);

        if (_customerCascade.IsStale(cascadeToken)) return;

        // Paralel: kaynak belgeden gelmeyen satırların fiyatları aynı anda
        // çözülür — satır başına tek resolver çağrısı.
        var repriceLines = InvoiceLines
            .Where(l => l.ProductId > 0 && !l.IsFromSource).ToList();
        if (repriceLines.Count > 0)
        {
            // Prices for all lines are resolved in parallel, with one resolver call per line.
            // Results come back in the same order as repriceLines.
            var resolvedPrices = await Task.WhenAll(repriceLines.Select(
                l => ResolveLinePriceAsync(customerId, l.ProductId, l.Quantity)));

            // Await sonrası bayat zincir kendi sonuçlarını UI'a basmaz.
            if (_customerCascade.IsStale(cascadeToken)) return;

            // Lines are applied one at a time because each apply awaits the discount service. The
            // cascade may go stale between lines, so it is checked after each one.
            for (int i = 0; i < repriceLines.Count; i++)
            {
                // Fiyat çoktan çözülmüş — yeniden sorgulanmaz, iskonto uygulanır
                await ApplyCustomerPriceAndDiscountToLineAsync(
                    repriceLines[i], resolvedPrices[i] ?? 0m,
                    InvoiceLineRepriceMode.CustomerChanged);
                if (_customerCascade.IsStale(cascadeToken)) return;
            }
        }
        // Totals are recalculated once after all lines are updated. A stale cascade returns before
        // this point and leaves the loading flag to the newer chain.
        RecalculateTotals();
        IsCustomerLoading = false;

        // Fire-and-forget — müşteri istatistik kartları
        LoadPartyStatsAsync(customerId, null);

        // Load product info for current product
        var currentProductId = SelectedLine?.ProductId ?? 0;
        // Fire-and-forget, like the stats load. The product info panel is filled for the currently
        // selected row.
        if (currentProductId > 0)
            LoadProductInfoAsync(currentProductId, customerId);

        // Şube varsa önce şubeye, yoksa tarih alanına geç
        if (CustomerHasBranches)
            FocusBranchRequested?.Invoke();
        else
            FocusDateRequested?.Invoke();
    }

    private async Task LoadBranchThenFocusAsync(int branchId)
    {
        // For a branch, the address is looked up by the branch id, and the other address is left
        // as it is.
        await LoadCustomerAddressesAsync(branchId, false);
        FocusDateRequested?.Invoke();
    }

    private async Task LoadCustomerBranchesAsync(int customerId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var branches = await context.Set<Domain.Entities.MDM.BusinessPartner>()
                .Where(bp => bp.ParentCustomerId == customerId && bp.IsActive)
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking().ToListAsync();
            // The collection is replaced, not mutated, so bindings see a new instance.
            CustomerBranches = new ObservableCollection<Domain.Entities.MDM.BusinessPartner>(branches);
            CustomerHasBranches = branches.Count > 0;
        }
        catch (Exception ex)
        {
            SetError($"Şube bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Rows with ProductId 0 are empty entry rows and are excluded from every count and total.
    /// </summary>
    public IEnumerable<InvoiceLineItem> FilledInvoiceLines =>
        InvoiceLines.Where(l => l.ProductId > 0);

    public int FilledLineCount => InvoiceLines.Count(l => l.ProductId > 0);
    public bool IsInvoiceEmpty => !InvoiceLines.Any(l => l.ProductId > 0);

    public void EnsureLineEntryRow()
    {
        EnsureEmptyLineExists();
        RecalculateTotals();
    }

    // Satır başına fiyatlama jetonu: aynı satır için daha yeni bir fiyatlama
    // başladıysa eski isteğin sonucu satıra yazılmaz.
    private int BeginLineReprice(InvoiceLineItem line)
    {
        // A line seen for the first time reads 0, so its first token is 1. Every new call
        // invalidates the tokens handed out earlier for the same line.
        _lineRepriceTokens.TryGetValue(line, out var current);
        _lineRepriceTokens[line] = current + 1;
        return current + 1;
    }

    private bool IsLineRepriceStale(InvoiceLineItem line, int token)
    {
        // A line with no recorded token counts as stale, so its result is discarded.
        return !_lineRepriceTokens.TryGetValue(line, out var current) || current != token;
    }

    private async Task<decimal?> ResolveLinePriceAsync(int customerId, int productId, decimal quantity)
    {
        // null means "no usable price". Callers keep the current UnitPrice when they get null.
        if (customerId <= 0 || productId <= 0) return null;
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
            // A zero or negative quantity is priced as 1.
            var qty = quantity > 0 ? quantity : 1m;
            var result = await priceService.GetProductPriceAsync(customerId, productId, qty);
            // A failed lookup, a thrown exception or a non-positive price all become null, so a
            // zero price never reaches a line.
            return result.IsSuccess && result.Data > 0 ? result.Data : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task ApplyCustomerPriceAndDiscountToLineAsync(
        InvoiceLineItem line,
        decimal? preresolvedPrice = null,
        InvoiceLineRepriceMode mode = InvoiceLineRepriceMode.ProductSelected,
        decimal? oldQuantity = null)
    {
        // Lines copied from a source document keep their price and discount untouched.
        if (line is null || line.ProductId <= 0 || line.IsFromSource) return;

        // İade faturasında orijinal satırın fiyat ve iskontosu korunur
        if (IsReturnInvoice && _iadeOrijinalSatirlar.TryGetValue(line.ProductId, out var original))
        {
            // The original price is recorded as the resolver price, so a later quantity change
            // treats it as unedited.
            line.UnitPrice = original.Item1;
            line.DiscountPercent = original.Item2;
            _lastResolverPrices[line] = original.Item1;
            return;
        }

        var token = BeginLineReprice(line);

        // Only lines entered in the base unit (factor 1) get a customer price. Other units keep
        // their price but still go through the discount step.
        if (SelectedCustomerId > 0 && line.UnitFactorToBase == 1m)
        {
            if (preresolvedPrice.HasValue)
            {
                // A pre-resolved value of 0 means the lookup found nothing, and the existing price
                // is kept.
                if (preresolvedPrice.Value > 0)
                {
                    line.UnitPrice = preresolvedPrice.Value;
                    _lastResolverPrices[line] = preresolvedPrice.Value;
                }
            }
            else if (mode == InvoiceLineRepriceMode.QuantityChanged && oldQuantity.HasValue)
            {
                if (_lastResolverPrices.TryGetValue(line, out var lastPrice))
                {
                    // Kullanıcı fiyatı elle değiştirmediyse yeni miktara göre fiyatla
                    if (line.UnitPrice == lastPrice)
                    {
                        var price = await ResolveLinePriceAsync(SelectedCustomerId, line.ProductId, line.Quantity);
                        // A newer reprice for this line may have started during the await. In that
                        // case its result wins and this one is dropped.
                        if (IsLineRepriceStale(line, token)) return;
                        if (price.HasValue)
                        {
                            line.UnitPrice = price.Value;
                            _lastResolverPrices[line] = price.Value;
                        }
                    }
                }
                else
                {
                    // With no earlier resolver price for this line, the prices for both the old
                    // and the new quantity are fetched in parallel. The price is replaced only
                    // when the current price still equals the old-quantity price, so a price the
                    // user typed is never overwritten.
                    var oldTask = ResolveLinePriceAsync(SelectedCustomerId, line.ProductId, oldQuantity.Value);
                    var newTask = ResolveLinePriceAsync(SelectedCustomerId, line.ProductId, line.Quantity);
                    await Task.WhenAll(oldTask, newTask);
                    if (IsLineRepriceStale(line, token)) return;

                    if (oldTask.Result.HasValue && newTask.Result.HasValue
                        && line.UnitPrice == oldTask.Result.Value)
                    {
                        line.UnitPrice = newTask.Result.Value;
                        _lastResolverPrices[line] = newTask.Result.Value;
                    }
                }
            }
            else
            {
                var price = await ResolveLinePriceAsync(SelectedCustomerId, line.ProductId, line.Quantity);
                if (IsLineRepriceStale(line, token)) return;
                if (price.HasValue)
                {
                    line.UnitPrice = price.Value;
                    _lastResolverPrices[line] = price.Value;
                }
                else if (mode == InvoiceLineRepriceMode.ProductSelected)
                {
                    // The last resolver price is forgotten only when a new product was picked. A
                    // later quantity change then compares the old and new prices instead of
                    // trusting a price that belongs to the previous product.
                    _lastResolverPrices.Remove(line);
                }
            }
        }

        // When the customer changes, a miss resets the discount to 0, so the previous customer's
        // discount does not stay on the line.
        await ApplyDiscountToLineAsync(line, mode == InvoiceLineRepriceMode.CustomerChanged, token);
    }

    public async Task ApplyDiscountToLineAsync(InvoiceLineItem line, bool resetOnMiss = false, int? repriceToken = null)
    {
        if (line is null || line.ProductId <= 0 || SelectedCustomer is null) return;
        try
        {
            var discountService = _serviceProvider.GetService<ICustomerDiscountService>();
            if (discountService is null) return;

            // Discounts are calculated on the base-unit quantity, falling back to 1.
            var qty = line.BaseUnitQuantity > 0 ? line.BaseUnitQuantity : 1m;
            var result = await discountService.CalculateDiscountAsync(
                SelectedCustomer.Id, line.ProductId, line.UnitPrice, qty);

            // Same stale check as the price step. An outdated discount result must not overwrite a
            // newer one.
            if (repriceToken.HasValue && IsLineRepriceStale(line, repriceToken.Value)) return;

            if (result.IsSuccess && result.Data != null && result.Data.TotalDiscountPercentage > 0)
            {
                line.DiscountPercent = result.Data.TotalDiscountPercentage;
                RecalculateTotals();
                return;
            }

            // The discount is cleared only after a successful lookup. A failed service call leaves
            // the current discount in place.
            if (resetOnMiss && result.IsSuccess && line.DiscountPercent != 0)
            {
                line.DiscountPercent = 0;
                RecalculateTotals();
            }
        }
        catch { }
    }

    // =========================================================================
    // Invoice totals
    // =========================================================================
    public decimal InvoiceSubtotal =>
        InvoiceLines.Where(l => l.ProductId > 0).Sum(l => l.NetAmount);

    public decimal InvoiceDiscountTotal =>
        InvoiceLines.Where(l => l.ProductId > 0).Sum(l => l.DiscountAmount);

    public decimal InvoiceTaxTotal =>
        InvoiceLines.Where(l => l.ProductId > 0).Sum(l => l.TaxAmount);

    public decimal InvoiceGrandTotal =>
        InvoiceLines.Where(l => l.ProductId > 0).Sum(l => l.LineTotal);

    /// <summary>
    /// Brüt = KDV hariç miktar × birim fiyat, iskonto düşülmeden.
    /// Subtotal + Discount karşılığı.
    /// </summary>
    public decimal InvoiceGrossTotal => InvoiceSubtotal + InvoiceDiscountTotal;

    /// <summary>
    /// Fatura satırlarının KDV oranı kırılımı (oran · matrah · vergi).
    /// OrderStatsProvider.BuildTaxRows üstünden.
    /// </summary>
    public List<Controls.Invoice.TaxBreakdownRow> TaxRows =>
        OrderStatsProvider.BuildTaxRows(
            InvoiceLines, l => l.ProductId > 0,
            l => l.TaxRate, l => l.NetAmount, l => l.TaxAmount);

    /// <summary>
    /// Lot seçimi sadece sipariş tabanlı faturalarda — irsaliye fatura doğrudan
    /// stok çıkışı yapmaz (irsaliyedeki zaten yaptı), lot seçimi anlamsız.
    /// </summary>
    public bool NeedsLotSelection => !IsFromDeliveryNote;

    // Vade tarihi — üstte seçili payment term'e göre hesaplanır (Ödeme Özeti için)
    // _storedDueDateOverride doluyken o tarih döner; yoksa fatura tarihine göre hesaplanır.
    public DateTime DueDate
        => _storedDueDateOverride
           ?? (SelectedPaymentTerm is null
               ? InvoiceDate.Date
               : InvoiceDate.Date.AddDays(SelectedPaymentTerm.DueDays));

    public bool IsTevkifatInvoice =>
        CYRIVIA.Shared.Extensions.SpecialInvoiceTypes.IsTevkifat(InvoiceTypeCode);

    /// <summary>
    /// True when a non-default currency is selected (EUR, USD, …). The header
    /// grid uses this to show/hide the "Kur" cell — TRY invoices have an
    /// implicit rate of 1.0 and the field would be meaningless.
    /// </summary>
    public bool IsForeignCurrency =>
        SelectedCurrency != null
        && !SelectedCurrency.IsDefault
        && !string.Equals(SelectedCurrency.CurrencyCode, "TRY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Header label that names the currency the user is picking the rate for —
    /// "KUR — 1 EURO (EUR) = TL" instead of the generic "KUR (1 DÖVİZ = TL)".
    /// </summary>
    public string ExchangeRateLabel =>
        SelectedCurrency == null || !IsForeignCurrency
            ? "KUR (1 DÖVİZ = TL)"
            : $"KUR — 1 {SelectedCurrency.CurrencyName} ({SelectedCurrency.CurrencyCode}) = TL";

    public bool IsTaxExemptInvoice =>
        InvoiceTypeCode == "ISTISNA" || SelectedScenario == EInvoiceScenario.Export;

    /// <summary>
    /// KDV % kolonu — vergisiz faturalarda (ISTISNA/EXPORT) 0,00 zaten bilgi
    /// taşımıyor; bu kolonlar gizlenir.
    /// </summary>
    public bool IsKdvColumnVisible => !IsTaxExemptInvoice;

    /// <summary>EXPORT senaryosu — alıcı/nakliye ek bilgi blokları için.</summary>
    public bool IsExportInvoice => SelectedScenario == EInvoiceScenario.Export;

    /// <summary>
    /// "Vergiden Muaf" SpecialInvoiceType'i veya "EXPORT" senaryosu seçilince
    /// tüm satırlara sıfır KDV uygula ve sayfayı yeniden hesapla.
    /// Aksi durumda satırlar varsayılan vergi oranına (yoksa %20) geri döner.
    /// </summary>
    private bool _lastTaxExemptState;

    private void OnTaxExemptStateChanged()
    {
        OnPropertyChanged(nameof(IsTaxExemptInvoice));
        OnPropertyChanged(nameof(IsKdvColumnVisible));
        OnPropertyChanged(nameof(IsExportInvoice));

        var now = IsTaxExemptInvoice;
        // Lines are touched only on a real state change. _lastTaxExemptState starts as false, so
        // the first switch to exempt always applies.
        if (now == _lastTaxExemptState) return;
        _lastTaxExemptState = now;

        if (now) ApplyTaxExemptionToLines();
        else     RestoreLineTaxes();
    }

    private void ApplyTaxExemptionToLines()
    {
        bool anyChanged = false;
        foreach (var line in InvoiceLines)
        {
            var originalRate = line.TaxRate;
            line.ApplyExemption();
            if (line.TaxRate != originalRate) anyChanged = true;
        }
        if (anyChanged) RecalculateTotals();
    }

    private void RestoreLineTaxes()
    {
        // If no tax is marked as default, the first tax is used. If there are no taxes at all, Id
        // 0 and a rate of 20 are used.
        var defaultTax = Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();
        bool anyChanged = false;
        foreach (var line in InvoiceLines)
        {
            var originalRate = line.TaxRate;
            line.RemoveExemption(defaultTax?.Id ?? 0, defaultTax?.Rate ?? 20m);
            if (line.TaxRate != originalRate) anyChanged = true;
        }
        if (anyChanged) RecalculateTotals();
    }

    /// <summary>
    /// Export fatura anında net/brüt ağırlık + koli sayısı hesaplar.
    /// Her fatura satırındaki ürünün UnitCode, NetWeight, GrossWeight, PackQuantity
    /// değerleri okunur. Aynı ürün birden fazla satırda görünüyorsa miktarlar toplanır.
    /// Sadece EXPORT senaryosu seçiliyken ve manuel değiştirilmediyse çalışır.
    /// </summary>
    private void RecomputeExportQuantitiesFromLines()
    {
        if (!IsExportInvoice) return;
        // This returns early only when all three fields were edited by hand. Any field that is not
        // manual is still refilled.
        if (_exportGrossManual && _exportNetManual && _exportKoliManual) return;

        decimal totalNet  = 0;
        decimal totalGross = 0;
        decimal totalKoli = 0;

        foreach (var grp in InvoiceLines.Where(l => l.ProductId > 0 && l.Quantity > 0)
                                        .GroupBy(l => l.ProductId))
        {
            // Products not found in the loaded Products list add nothing to any total.
            var product = Products.FirstOrDefault(pr => pr.Id == grp.Key);
            if (product is null) continue;

            var qtyInUnit      = grp.Sum(l => l.Quantity);                 // satırdaki UnitCode cinsinden
            // The whole group is interpreted with the first line's UnitCode, while its quantities
            // are summed across all lines of that product.
            var unitCode       = grp.First().UnitCode ?? string.Empty;
            var baseUnitQty    = grp.Sum(l => l.BaseUnitQuantity);          // tabana indirgenmiş (adet biriminde)

            // Net (kg) — UnitCode kg ise doğrudan, değilse NetWeight × qty (gram cinsinden alınırsa /1000)
            if (string.Equals(unitCode, "KG", StringComparison.OrdinalIgnoreCase))
            {
                totalNet += qtyInUnit;
            }
            else if (string.Equals(unitCode, "GR", StringComparison.OrdinalIgnoreCase))
            {
                totalNet += qtyInUnit / 1000m;
            }
            else if (string.Equals(unitCode, "TON", StringComparison.OrdinalIgnoreCase))
            {
                totalNet += qtyInUnit * 1000m;
            }
            else if (product.NetWeight is > 0)
            {
                // Adet/Paket gibi birim — NetWeight ürün ağırlığı, qty * NetWeight (g cinsinden varsay) /1000
                totalNet += (baseUnitQty * product.NetWeight.Value) / 1000m;
            }

            // Koli sayısı — satırdan veya üründen PackQuantity
            var pq = grp.Select(l => l.PackQuantity).FirstOrDefault(p => p > 0);
            if (pq <= 0) pq = product.PackQuantity ?? 0;
            if (pq > 0)
            {
                // The package count uses the fractional number of packages, rounded up. For
                // example, 25 base units with a PackQuantity of 12 give 2.083, which counts as 3
                // packages. Gross weight uses the unrounded 2.083 × GrossWeight.
                var koli = baseUnitQty / pq;
                totalKoli += Math.Ceiling(koli); // tam koli
                // Brüt = kesirli koli × GrossWeight (koli başına brüt ağırlık)
                if (product.GrossWeight is > 0)
                    totalGross += koli * product.GrossWeight.Value;
            }
        }

        // _isAutoFillingExport is true only while these assignments run. A field that is marked
        // manual keeps the user's value.
        _isAutoFillingExport = true;
        if (!_exportNetManual)   ExportNetWeight    = totalNet   > 0 ? Math.Round(totalNet, 2)    : null;
        if (!_exportGrossManual) ExportGrossWeight  = totalGross > 0 ? Math.Round(totalGross, 2)  : null;
        // totalKoli is a sum of ceilings, so the int cast drops no fraction. A zero total becomes
        // null instead of 0.
        if (!_exportKoliManual)  ExportPackageKoli  = totalKoli  > 0 ? (int)totalKoli              : null;
        _isAutoFillingExport = false;
    }

    /// <summary>
    /// Şirketin aktif banka hesaplarını DB'den çeker; seçili dövizdeki hesaplar
    /// listelenir. O dövizde hiç hesap yoksa tüm aktif hesaplara düşülür.
    ///
    /// ensureId — faturada kayıtlı hesap (yoksa seçili hesap). Listede yer
    /// almıyorsa listenin başına eklenir; böylece ComboBox boş görünmez.
    /// </summary>
    private async Task LoadCompanyBankAccountsAsync(int? ensureId = null)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var curId = SelectedCurrency?.Id ?? 0;
            var q = context.Set<BankAccount>().Where(b => b.IsActive && !b.IsDeleted);

            // Seçili dövizdeki hesaplar, banka ve şube adına göre sıralı.
            var accounts = await q
                .Where(b => curId == 0 || b.CurrencyId == curId)
                .OrderBy(b => b.BankName).ThenBy(b => b.BranchName)
                .AsNoTracking().ToListAsync();

            // When the selected currency has no active account, the list falls back to every
            // active account.
            if (accounts.Count == 0)
            {
                accounts = await q
                    .OrderBy(b => b.BankName)
                    .AsNoTracking().ToListAsync();
            }

            var keepId = ensureId ?? SelectedExportBankAccount?.Id;
            // For example, when an invoice saved with account 7 is reopened and account 7 is not
            // in the filtered list, it is put first so the ComboBox still shows it.
            if (keepId is { } kid && accounts.All(b => b.Id != kid))
            {
                // The lookup first tries active accounts only, then any account with that id, so a
                // saved selection survives later deactivation or deletion.
                var kept = await q.FirstOrDefaultAsync(b => b.Id == kid)
                           ?? await context.Set<BankAccount>()
                               .AsNoTracking().FirstOrDefaultAsync(b => b.Id == kid);
                if (kept is not null) accounts.Insert(0, kept);
            }

            CompanyBankAccounts = new ObservableCollection<BankAccount>(accounts);
            if (keepId is { } sid)
                SelectedExportBankAccount =
                    CompanyBankAccounts.FirstOrDefault(b => b.Id == sid);
        }
        catch { }
    }
}
