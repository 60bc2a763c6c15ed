/*
 * Runs the sales order screen's four-step wizard flags, a cart of CartLineItem rows and an
 * editable grid of SalesOrderDetail rows. Cart lines get discount and tax fixed when added, and
 * the cart totals are summed from them. Grid rows with ProductId > 0 are real lines, and a
 * product-less template row is added whenever none exists; totals, counts and save state count
 * only real lines. Grid rows are repriced in the background through the price and discount
 * services. Per-row tokens, a customer cascade token and a pending counter let stale results be
 * dropped and let saving wait for in-flight calls. The cart and the grid both write the same
 * Subtotal, TotalDiscount, TotalTax and GrandTotal properties.
 */
#nullable enable
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using System;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
{
    // ==================== WIZARD NAVIGATION ====================

    private void ValidateCurrentStep()
    {
        // RefreshOrderCommandStates runs after the switch and reassigns CanSave and CanSaveDraft,
        // so only CanGoNext and CanGoPrevious keep the per-step values. A CurrentStep outside 1–4
        // changes no flag here but still gets the grid save state.
        switch (CurrentStep)
        {
            // A credit-blocked customer cannot leave step 1, even when a branch is chosen.
            case 1: // Customer Selection
                // Cari subeliyse sube secimi ZORUNLU.
                CanGoNext = SelectedCustomer != null
                            && !CustomerCreditBlocked
                            && (!CustomerHasBranches || SelectedBranch != null);
                CanGoPrevious = false;
                CanSave = false;
                CanSaveDraft = false;
                break;

            case 2: // Cart
                // The cart step can move on only once at least one line has been added.
                CanGoNext = Cart.Count > 0;
                CanGoPrevious = true;
                CanSave = false;
                CanSaveDraft = SelectedCustomer != null; // Step2'de draft kaydedilebilir
                break;

            case 3: // Currency Rates
                CanGoNext = SelectedCurrency != null;
                CanGoPrevious = true;
                CanSave = false;
                CanSaveDraft = SelectedCustomer != null; // Step3'de draft kaydedilebilir
                break;

            case 4: // Review & Save
                CanGoNext = false;
                CanGoPrevious = true;
                CanSave = !CustomerCreditBlocked;
                CanSaveDraft = SelectedCustomer != null; // Step4'te draft kaydedilebilir
                break;
        }
        // The order grid screen saves from any step: its save state follows the lines.
        RefreshOrderCommandStates();
    }

    // ==================== CART COMMANDS ====================
    
    [RelayCommand]
    private async Task AddToCartAsync()
    {
        // A customer is required because the discount service is keyed by customer id as well as
        // product id.
        if (SelectedProduct == null || SelectedUnit == null || SelectedCustomer == null)
        {
            SetError("Lütfen müşteri, ürün ve birim seçiniz!");
            return;
        }
        
        // A zero unit price passes the next check, so free lines are accepted; only negative
        // prices are rejected.
        if (Quantity <= 0)
        {
            SetError("Miktar sıfırdan büyük olmalıdır!");
            return;
        }
        
        if (UnitPrice < 0)
        {
            SetError("Birim fiyat sıfırdan küçük olamaz!");
            return;
        }

        try
        {
            // Iskonto yalnizca atanmis urunde uygulanir.
            decimal finalPrice;
            decimal totalDiscountPrc;
            decimal totalDiscountAmt;
            string discountBreakdown;

            // The display entry supplies the assigned flag and the tax rate; when the product is
            // not in DisplayProducts, no discount applies and tax falls back to the product's own
            // Tax rate.
            var resolvedItem = DisplayProducts.FirstOrDefault(dp => dp.ProductId == SelectedProduct.Id);
            // Only products flagged as assigned go through the discount service; all others keep
            // the entered UnitPrice untouched.
            if (resolvedItem?.IsAssignedProduct ?? false)
            {
                var discountResult = await _discountService.CalculateDiscountAsync(
                    SelectedCustomer.Id,
                    SelectedProduct.Id,
                    UnitPrice,
                    Quantity);

                if (discountResult.IsSuccess && discountResult.Data != null)
                {
                    var discount = discountResult.Data;
                    finalPrice = discount.FinalPrice;
                    totalDiscountPrc = discount.TotalDiscountPercentage;
                    // The service amount is per unit and is scaled to the line, so 10 off per unit
                    // on a quantity of 3 gives 30.
                    totalDiscountAmt = discount.TotalDiscountAmount * Quantity;
                    discountBreakdown = FormatDiscountBreakdown(discount);
                }
                else
                {
                    // Servis sonuc vermezse manuel iskonto orani kullanilir.
                    finalPrice = UnitPrice * (1 - DiscountPercentage / 100m);
                    // Manual fallback example: price 100 at 10% gives a final price of 90, and a
                    // quantity of 2 gives a discount amount of 20.
                    totalDiscountPrc = DiscountPercentage;
                    totalDiscountAmt = Quantity * UnitPrice * (DiscountPercentage / 100m);
                    discountBreakdown = DiscountPercentage > 0 ? $"{DiscountPercentage}%" : "İskonto Yok";
                }
            }
            else
            {
                finalPrice = UnitPrice;
                totalDiscountPrc = 0;
                totalDiscountAmt = 0;
                discountBreakdown = "İskonto Yok";
            }

            // Line calculations
            var lineTotal = finalPrice * Quantity;
            // Cart lines use the product's own tax rate, defaulting to 20%; at 20%, 90 × 2 = 180 net
            // gives 36 tax and 216 gross.
            var taxRate = resolvedItem?.TaxRate ?? (SelectedProduct.Tax?.Rate ?? 20);
            var taxAmount = lineTotal * (taxRate / 100m);
            var lineTotalWithTax = lineTotal + taxAmount;

            // The line number is taken before the Add, so numbering stays 1-based; the case fields
            // are stored only in case-entry mode and are null otherwise.
            var cartLine = new CartLineItem
            {
                LineNumber = Cart.Count + 1,
                Product = SelectedProduct,
                ProductId = SelectedProduct.Id,
                ProductCode = SelectedProduct.ProductCode,
                ProductName = SelectedProduct.ProductName,
                Unit = SelectedUnit,
                UnitId = SelectedUnit.Id,
                UnitCode = SelectedUnit.UnitCode,
                Quantity = Quantity,
                UnitPrice = UnitPrice,
                DiscountPercentage = totalDiscountPrc,
                DiscountAmount = totalDiscountAmt,
                DiscountBreakdown = discountBreakdown,
                TaxRate = taxRate,
                TaxAmount = taxAmount,
                LineTotal = lineTotal,
                LineTotalWithTax = lineTotalWithTax,
                CaseQuantity = UseCaseEntry ? CaseQuantity : null,
                UnitsPerCase = UseCaseEntry ? UnitsPerCase : null
            };

            Cart.Add(cartLine);
            // Totals are summed again from the whole cart rather than adjusted by this line.
            RecalculateTotals();
            
            // Reset entry fields
            SelectedProduct = null;
            // The entry fields are cleared so the next product starts fresh, with quantity back to
            // 1.
            SelectedUnit = null;
            Quantity = 1;
            UnitPrice = 0;
            DiscountPercentage = 0;
            CaseQuantity = null;
            
            ClearError();
            // Re-validation lets Next become enabled once the first line exists.
            ValidateCurrentStep();
        }
        catch (Exception ex)
        {
            // A discount-service exception lands here before the line is built, so the cart and
            // entry fields stay as they were.
            SetError($"Sepete ekleme sırasında hata: {ex.Message}");
        }
    }
    
    [RelayCommand]
    private void RemoveFromCart(CartLineItem? item)
    {
        // A null item or one not in the cart removes nothing, but renumbering and totals still
        // run.
        Cart.Remove(item);
        
        // Renumber lines
        int lineNo = 1;
        foreach (var line in Cart)
        {
            line.LineNumber = lineNo++;
        }
        
        RecalculateTotals();
        ValidateCurrentStep();
    }
    
    [RelayCommand]
    private void ClearCart()
    {
        Cart.Clear();
        RecalculateTotals();
        ValidateCurrentStep();
    }
    
    private void RecalculateTotals()
    {
        // Subtotal uses the undiscounted unit price, so discounts show only in TotalDiscount;
        // GrandTotal sums the tax-inclusive line totals.
        Subtotal = Cart.Sum(x => x.Quantity * x.UnitPrice);
        TotalDiscount = Cart.Sum(x => x.DiscountAmount);
        TotalTax = Cart.Sum(x => x.TaxAmount);
        GrandTotal = Cart.Sum(x => x.LineTotalWithTax);
        // CartItemCount is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(CartItemCount));
    }
    
    /// <summary>
    /// İskonto breakdown'ını formatlar: dolu kademeler yüzdesel dizilir, boş olanlar geçilir.
    /// </summary>
    private string FormatDiscountBreakdown(AppliedDiscountDto discount)
    {
        // A zero total short-circuits, even if tier data is present.
        if (discount.TotalDiscountPercentage == 0)
            return "İskonto Yok";

        var breakdown = new List<string>();

        // Prefer tiered percentages (>0)
        if (discount.AppliedTiers?.Count > 0)
        {
            // Tiers are listed in TierSequence order and zero tiers are skipped; tiers 10 and 5
            // with a total of 14.5 give "10% + 5% = 14.50%".
            foreach (var tier in discount.AppliedTiers.OrderBy(t => t.TierSequence))
            {
                if (tier.DiscountPercentage > 0)
                    breakdown.Add($"{tier.DiscountPercentage}%");
            }
        }
        else
        {
            // Fall back to fixed discount fields
            if (discount.Discount1Percentage != null && discount.Discount1Percentage > 0)
                breakdown.Add($"{discount.Discount1Percentage}%");
            // The fixed Discount1–3 fields are read only when the result carries no tiers.
            if (discount.Discount2Percentage != null && discount.Discount2Percentage > 0)
                breakdown.Add($"{discount.Discount2Percentage}%");
            if (discount.Discount3Percentage != null && discount.Discount3Percentage > 0)
                breakdown.Add($"{discount.Discount3Percentage}%");
        }

        // When every tier is zero but the total is not, the no-discount text is still returned.
        if (breakdown.Any())
            return $"{string.Join(" + ", breakdown)} = {discount.TotalDiscountPercentage:F2}%";

        return "İskonto Yok";
    }

    // ==================== INITIALIZATION ====================

    /// <summary>
    /// Seçili cari için son bir ay satışına göre en sık satılan 5 ürünü yükler.
    /// </summary>
    private async Task LoadFrequentProductsAsync()
    {
        // Without a customer, FrequentProducts keeps whatever it held before.
        if (SelectedCustomer == null) return;

        try
        {
            // A short-lived context comes from the factory and is disposed when the method ends.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The window is one calendar month back from local time.
            var OneMonthAgo = DateTime.Now.AddMonths(-1);

            // Products are ranked by how many order detail rows they appear in, not by quantity
            // sold, and only the top five ids are kept.
            var frequentProductIds = await context.Set<SalesOrderDetail>()
                .Where(d => d.SalesOrder.CustomerId == SelectedCustomer.Id
                         && d.SalesOrder.OrderDate >= OneMonthAgo)
                .GroupBy(d => d.ProductId)
                .OrderByDescending(g => g.Count())
                .Take(5)
                .Select(g => g.Key)
                .ToListAsync();

            if (frequentProductIds.Any())
            {
                // Only products present in DisplayProducts are shown, kept in the query's rank
                // order through IndexOf.
                var frequentDisplayItems = DisplayProducts
                    .Where(dp => frequentProductIds.Contains(dp.ProductId))
                    .OrderBy(dp => frequentProductIds.IndexOf(dp.ProductId))
                    .ToList();

                FrequentProducts = new ObservableCollection<ProductDisplayItem>(frequentDisplayItems);
            }
            else
            {
                FrequentProducts = new ObservableCollection<ProductDisplayItem>();
            }
        }
        catch
        {
            // Any query failure leaves an empty list instead of reporting an error.
            FrequentProducts = new ObservableCollection<ProductDisplayItem>();
        }
    }

    public event Action? FocusProductEntryRequested;

    public event Action? FocusBranchRequested;

    public event Action? FocusOrderDateRequested;

    /// <summary>
    /// Raised after row values are changed in place, so the view can redraw the grid.
    /// </summary>
    public event Action? RefreshLinesRequested;

    // ==================== ORDER GRID ====================

    public bool HasValidLines => OrderLines.Any(d => d.ProductId > 0);

    /// <summary>
    /// A row counts as a real order line only when it has a product id above zero.
    /// </summary>
    public bool IsOrderEmpty => !HasValidLines;

    public int OrderLineCount => OrderLines.Count(d => d.ProductId > 0);

    /// <summary>
    /// A new template row is added only when no product-less row exists. It goes at the end,
    /// numbered after the current rows, with zero quantities and a 20% tax rate.
    /// </summary>
    private void EnsureEmptyTemplateRow()
    {
        if (OrderLines.Any(d => d.ProductId == 0))
        {
            return;
        }

        OrderLines.Add(new SalesOrderDetail
        {
            LineNumber = OrderLines.Count + 1,
            CaseQuantity = 0,
            UnitsPerCase = 0,
            ExtraQuantity = 0m,
            OrderedQuantity = 0m,
            TaxRate = 20
        });
    }

    /// <summary>
    /// After a reset the grid holds only the template row and every total is zero.
    /// </summary>
    private void ResetOrderLines()
    {
        OrderLines.Clear();
        EnsureEmptyTemplateRow();
        RecalculateOrderTotals();
    }

    /// <summary>
    /// Dolu satirlarin urun, fiyat ve iskontosunu yeniden uygular.
    /// </summary>
    private void RepriceOrderLines()
    {
        // Re-applying the product overwrites each real row's price and discount with the list
        // values, which replaces any price typed by the user.
        foreach (var d in OrderLines.Where(x => x.ProductId > 0).ToList())
            ApplyProductToLine(d);

        RecalculateOrderTotals();
        RefreshOrderCommandStates();
        RefreshLinesRequested?.Invoke();
    }

    private void RenumberLines()
    {
        var lineNumber = 1;
        foreach (var detail in OrderLines)
        {
            detail.LineNumber = lineNumber++;
        }
    }

    [RelayCommand]
    private void AddDetail()
    {
        EnsureEmptyTemplateRow();
        // The template row becomes the selection, whether it was just added or already there.
        SelectedDetail = OrderLines.LastOrDefault(d => d.ProductId == 0);
    }

    [RelayCommand]
    private void RemoveDetail(SalesOrderDetail? detail)
    {
        if (detail == null)
        {
            return;
        }

        OrderLines.Remove(detail);
        // The row's reprice token and last resolved price are dropped so the dictionaries do not
        // keep removed rows.
        _lineRepriceTokens.Remove(detail);
        _lastResolvedPrice.Remove(detail);
        RenumberLines();
        // If the removed row was the template row, a new one is added here.
        EnsureEmptyTemplateRow();
        RecalculateOrderTotals();
        RefreshOrderCommandStates();
        RefreshLinesRequested?.Invoke();
    }

    /// <summary>
    /// Ayni urun eklenmek istendiginde mevcut satira MERGE eder: adayin koli/ilave
    /// miktari eklenir, aday satir bosaltilir.
    /// </summary>
    public bool TryMergeDuplicateLine(SalesOrderDetail candidate)
    {
        // Only a row with a product can be merged, and the match must be another row object with
        // the same product.
        if (candidate == null || candidate.ProductId <= 0) return false;

        var existing = OrderLines.FirstOrDefault(d =>
            d.ProductId == candidate.ProductId
            && !ReferenceEquals(d, candidate));
        if (existing == null) return false; // benzer satir yok

        decimal oldQty = existing.OrderedQuantity;
        decimal addCase = candidate.CaseQuantity ?? 0;
        decimal addExtra = candidate.ExtraQuantity;
        // A candidate with no case and no extra quantity counts as one case.
        if (addCase <= 0 && addExtra <= 0) addCase = 1; // miktarsiz aday: +1 koli

        existing.CaseQuantity = (existing.CaseQuantity ?? 0) + addCase;
        existing.ExtraQuantity += addExtra;
        // Example: an existing row of 2 cases × 12 plus 3 extra gains one case, giving 3 × 12 + 3
        // = 39; a missing case size counts as 1.
        existing.OrderedQuantity = (existing.CaseQuantity ?? 0) * (existing.UnitsPerCase ?? 1) + existing.ExtraQuantity;

        // The candidate is reset to a template row in place rather than removed, so the grid keeps
        // the same row object.
        candidate.ProductId = 0;
        candidate.Product = null;
        candidate.Unit = null;
        candidate.UnitId = 0;
        candidate.CaseQuantity = 0;
        candidate.UnitsPerCase = 0;
        candidate.ExtraQuantity = 0m;
        candidate.OrderedQuantity = 0m;
        candidate.UnitPrice = 0m;
        candidate.DiscountPercentage = 0m;
        ApplyDiscountTiers(candidate, null);
        candidate.PackageDefinitionId = null;
        _rowPackageSnapshot.Remove(candidate);
        _lineRepriceTokens.Remove(candidate);
        _lastResolvedPrice.Remove(candidate);
        candidate.TaxRate = 20;
        // Recalculating zeroes the candidate's amounts so it adds nothing to the totals.
        RecalcLine(candidate);

        // Passing the old quantity lets the reprice keep a price the user typed on the existing
        // row.
        RefreshLineDiscountForQuantity(existing, oldQty);
        RecalculateOrderTotals();
        RefreshOrderCommandStates();
        RefreshLinesRequested?.Invoke();
        SelectedDetail = existing;
        return true;
    }

    /// <summary>Satir tamamlandiktan sonra cagrilir.</summary>
    public void EnsureTemplateRowAfterEdit()
    {
        // Package changes are applied first so quantities use the new case size before the
        // template row, numbering and totals are updated.
        SyncPackageSelections();
        EnsureEmptyTemplateRow();
        RenumberLines();
        RecalculateOrderTotals();
        RefreshOrderCommandStates();
    }

    /// <summary>
    /// Ambalaj secimi degisen satirlarda secili ambalajin koli ici miktarini satira
    /// yansitir; artik listede olmayan satirlarin kayitlarini temizler.
    /// </summary>
    private void SyncPackageSelections()
    {
        // _rowPackageSnapshot records the package id last applied to each row; only rows whose
        // PackageDefinitionId differs from it are processed.
        bool changed = false;

        foreach (var d in OrderLines.Where(x => x.ProductId > 0).ToList())
        {
            // A row with no entry reads the default value, so a new row without a package is
            // skipped.
            _rowPackageSnapshot.TryGetValue(d, out var last);
            if (last == d.PackageDefinitionId) continue; // yalniz degisim

            var sel = GetPackageOptionsForProduct(d.ProductId)
                .FirstOrDefault(o => o.Id == d.PackageDefinitionId);
            // When the chosen option is not found or has no units, the case size stays as it was,
            // but the snapshot is still updated, so the row is not retried.
            if (sel != null && sel.UnitsPerPackage > 0)
            {
                d.UnitsPerCase = (int)sel.UnitsPerPackage;
                // Example: 4 cases with a package of 6 plus 2 extra give an ordered quantity of
                // 26.
                d.OrderedQuantity = (d.CaseQuantity ?? 0) * d.UnitsPerCase.Value + d.ExtraQuantity;
                RecalcLine(d);
                changed = true;
            }

            _rowPackageSnapshot[d] = d.PackageDefinitionId;
        }

        // Entries for rows no longer in the grid are pruned.
        foreach (var gone in _rowPackageSnapshot.Keys.Where(k => !OrderLines.Contains(k)).ToList())
            _rowPackageSnapshot.Remove(gone);

        // Fiyat-tetik token'larini da temizle
        foreach (var gone in _lineRepriceTokens.Keys.Where(k => k is not SalesOrderDetail d || !OrderLines.Contains(d)).ToList())
            _lineRepriceTokens.Remove(gone);
        // Keys that are not SalesOrderDetail, or not in the grid, are removed as well.
        foreach (var gone in _lastResolvedPrice.Keys.Where(k => k is not SalesOrderDetail d || !OrderLines.Contains(d)).ToList())
            _lastResolvedPrice.Remove(gone);

        // The view redraws only when at least one row's case size was changed.
        if (changed) RefreshLinesRequested?.Invoke();
    }

    /// <summary>
    /// Sol listeden secilen urunu mevcut satira (pakete gore birim/mi) uygular.
    /// </summary>
    public void ApplyProductToLine(SalesOrderDetail detail, Product? fallback = null)
    {
        // The product comes from the display list first, then from Products, then from the
        // caller's fallback; without one the row is left unchanged.
        if (detail == null || detail.ProductId <= 0) return;

        var displayItem = DisplayProducts.FirstOrDefault(d => d.ProductId == detail.ProductId);
        var product = displayItem?.Product
            ?? Products.FirstOrDefault(p => p.Id == detail.ProductId)
            ?? fallback;

        if (product == null) return;

        detail.Product = product;

        var packageOptions = GetPackageOptionsForProduct(detail.ProductId);

        // The package id is taken from the row, else from the display item's selected option, and
        // the case size is resolved together with the pack quantity.
        var coz = AmbalajCozumu.Coz(packageOptions, detail.PackageDefinitionId ?? displayItem?.SelectedPackageOption?.Id,
            detail.UnitsPerCase, displayItem?.PackQuantity ?? product.PackQuantity);
        // The row's package id is replaced only when the resolution returns a definition.
        detail.PackageDefinitionId = coz.Tanim?.Id ?? detail.PackageDefinitionId;
        detail.UnitsPerCase = coz.KoliIci;
        // Recording the snapshot stops SyncPackageSelections from reapplying the same package.
        _rowPackageSnapshot[detail] = detail.PackageDefinitionId;

        detail.UnitId = displayItem?.BaseUnitId ?? product.BaseUnitId;
        detail.Unit = Units.FirstOrDefault(u => u.Id == detail.UnitId);

        // The ordered quantity is rebuilt from cases and extra; a missing case size counts as 1.
        detail.OrderedQuantity = (detail.CaseQuantity ?? 0) * (detail.UnitsPerCase ?? 1) + detail.ExtraQuantity;
        
        detail.TaxRate = displayItem?.TaxRate ?? (product.Tax?.Rate ?? 20);

        detail.UnitPrice = displayItem?.ListPrice ?? product.ListPrice ?? 0;
        // The price is now the list price, not a service result, so the last resolved price is
        // forgotten.
        _lastResolvedPrice.Remove(detail);
        detail.DiscountPercentage = displayItem?.TotalDiscountPercentage ?? 0;
        ApplyDiscountTiers(detail, displayItem?.Discounts);

        RecalcLine(detail);

        // Product info is loaded only for the selected row, and the call is not awaited.
        if (SelectedCustomer != null && SelectedDetail == detail)
            LoadProductInfoAsync(detail.ProductId, SelectedCustomer.Id);
    }

    /// <summary>
    /// Iskonto kademelerini satira yazar; eksik kademe 0 olur.
    /// </summary>
    private static void ApplyDiscountTiers(SalesOrderDetail d, List<decimal>? tiers)
    {
        // At most five tiers are written; more are ignored, and a null or short list leaves zeros
        // in the remaining fields.
        d.Discount1Pct = tiers is { Count: > 0 } ? tiers[0] : 0;
        d.Discount2Pct = tiers is { Count: > 1 } ? tiers[1] : 0;
        d.Discount3Pct = tiers is { Count: > 2 } ? tiers[2] : 0;
        d.Discount4Pct = tiers is { Count: > 3 } ? tiers[3] : 0;
        d.Discount5Pct = tiers is { Count: > 4 } ? tiers[4] : 0;
    }

    private static void RecalcLine(SalesOrderDetail d)
    {
        // Tax is charged on the discounted amount: 10 × 5 = 50, 10% off gives 45, 20% tax 9, 54.
        var gross = d.OrderedQuantity * d.UnitPrice;
        // Only the total DiscountPercentage is used here; the tier fields do not affect the
        // amounts.
        d.DiscountAmount = gross * (d.DiscountPercentage / 100m);
        d.LineTotal = gross - d.DiscountAmount;
        d.TaxAmount = d.LineTotal * (d.TaxRate / 100m);
        d.LineTotalWithTax = d.LineTotal + d.TaxAmount;
    }

    /// <summary>Grid toplamlari: yalniz urunlu satirlar; bos sablon satir girmez.</summary>
    private void RecalculateOrderTotals()
    {
        // Every real row is recalculated before summing, so the totals never mix stale line
        // amounts.
        var lines = OrderLines.Where(d => d.ProductId > 0).ToList();
        foreach (var d in lines) RecalcLine(d);
        Subtotal = lines.Sum(d => d.OrderedQuantity * d.UnitPrice);
        TotalDiscount = lines.Sum(d => d.DiscountAmount);
        TotalTax = lines.Sum(d => d.TaxAmount);
        GrandTotal = lines.Sum(d => d.LineTotalWithTax);
        OnPropertyChanged(nameof(HasValidLines));
        OnPropertyChanged(nameof(IsOrderEmpty));
        OnPropertyChanged(nameof(OrderLineCount));
    }

    public void NotifyTotalsChanged()
    {
        RecalculateOrderTotals();
        RefreshOrderCommandStates();
    }

    /// <summary>Kaydet dugmeleri: musteri (subeliyse sube), kredi blogu, yukleme durumu ve satirlar.</summary>
    private void RefreshOrderCommandStates()
    {
        // The first failing condition wins, in this order; with no customer the message asks for a
        // customer even when there are no lines.
        KaydetEngeli = SelectedCustomer == null ? "Müşteri seçiniz."
            : CustomerHasBranches && SelectedBranch == null ? "Şube seçiniz."
            : IsCustomerLoading ? "Müşteri bilgileri yükleniyor."
            : CustomerCreditBlocked ? "Müşterinin kredisi bloke."
            : !HasValidLines ? "En az bir ürün satırı giriniz."
            : null;
        CanSave = KaydetEngeli == null;
        // A draft needs only a customer whose details are not loading; branch, credit and lines do
        // not matter.
        CanSaveDraft = SelectedCustomer != null && !IsCustomerLoading;
        OnPropertyChanged(nameof(HasValidLines));
        OnPropertyChanged(nameof(IsOrderEmpty));
        OnPropertyChanged(nameof(OrderLineCount));
    }

    /// <summary>Miktar degisince satiri yeniden hesaplar; fiyat/iskonto servisten tazelenir.</summary>
    public void RefreshLineDiscountForQuantity(SalesOrderDetail detail, decimal? previousQuantity = null)
    {
        if (detail == null) return;
        // The row and totals update at once from the current price, then the service call runs
        // without being awaited.
        RecalcLine(detail);
        RecalculateOrderTotals();
        if (detail.ProductId > 0)
            _ = ApplyServicePriceAndDiscountAsync(detail, keepDiscountWhenUnresolved: true, previousQuantity: previousQuantity);
    }

    /// <summary>
    /// Satirin musteri fiyatini ve (atanmis urunse) iskontosunu servisten cozer. Daha yeni bir
    /// istek, satirin silinmesi ya da musteri degisimi sonucu bayat kilar.
    /// </summary>
    public async Task ApplyServicePriceAndDiscountAsync(
        SalesOrderDetail detail, bool keepDiscountWhenUnresolved = false, decimal? previousQuantity = null)
    {
        // Nothing happens without a customer, since both services are keyed by customer id.
        if (detail == null || detail.ProductId <= 0 || SelectedCustomer == null) return;

        var customerId = SelectedCustomer.Id;
        // A zero quantity is priced as 1.
        var qty = detail.OrderedQuantity > 0 ? detail.OrderedQuantity : 1m;
        // Each call raises the row's token, so an earlier call that finishes later can be told
        // apart.
        var lineToken = _lineRepriceTokens.TryGetValue(detail, out var t) ? t + 1 : 1;
        _lineRepriceTokens[detail] = lineToken;
        var cascadeToken = _customerCascade.Current;
        var changed = false;
        // The counter goes up before the first await and down in the finally block, so draining
        // sees every call still in flight.
        Interlocked.Increment(ref _pendingLineReprices);
        try
        {
            try
            {
                // With a previous quantity the price is refreshed only while the line still holds
                // the last resolved price, so a price typed by the user is kept.
                var keep = !previousQuantity.HasValue
                    || !_lastResolvedPrice.TryGetValue(detail, out var lastPrice) || detail.UnitPrice == lastPrice;
                // Example: last resolved price 50, user typed 45, then the quantity changes; keep
                // is false and 45 stays.
                if (keep)
                {
                    var resolved = await _priceService.GetProductPriceAsync(customerId, detail.ProductId, qty);
                    // Results that arrive after a newer request, a row removal or a customer
                    // change are discarded.
                    if (IsLineRepriceStale(cascadeToken, detail, lineToken)) return;
                    // A failed lookup or a non-positive price leaves the unit price unchanged.
                    if (resolved.IsSuccess && resolved.Data > 0)
                    {
                        _lastResolvedPrice[detail] = resolved.Data;
                        if (detail.UnitPrice != resolved.Data) { detail.UnitPrice = resolved.Data; changed = true; }
                    }
                }
            }
            catch
            {
            }

            // The discount service is asked only for assigned products that have a positive price.
            var assigned = DisplayProducts.FirstOrDefault(dp => dp.ProductId == detail.ProductId)?.IsAssignedProduct ?? false;
            if (assigned && detail.UnitPrice > 0)
            {
                try
                {
                    var discountRes = await _discountService.CalculateDiscountAsync(customerId, detail.ProductId, detail.UnitPrice, qty);
                    if (IsLineRepriceStale(cascadeToken, detail, lineToken)) return;
                    // With keepDiscountWhenUnresolved, a zero service discount does not wipe an
                    // existing one; an unchanged percentage is not rewritten.
                    if (discountRes.IsSuccess && discountRes.Data != null
                        && (discountRes.Data.TotalDiscountPercentage > 0 || !keepDiscountWhenUnresolved)
                        && detail.DiscountPercentage != discountRes.Data.TotalDiscountPercentage)
                    {
                        detail.DiscountPercentage = discountRes.Data.TotalDiscountPercentage;
                        ApplyDiscountTiers(detail, discountRes.Data.AppliedTiers?.Select(x => x.DiscountPercentage).ToList());
                        changed = true;
                    }
                }
                catch
                {
                }
            }
            else if (!keepDiscountWhenUnresolved && detail.DiscountPercentage != 0)
            {
                // A product that is not assigned, or has no price, loses its discount unless the
                // caller asked to keep it.
                detail.DiscountPercentage = 0m;
                ApplyDiscountTiers(detail, null);
                changed = true;
            }

            // When neither price nor discount changed, no recalculation or redraw happens.
            if (!changed) return;
            RecalcLine(detail);
            RecalculateOrderTotals();
            RefreshLinesRequested?.Invoke();
        }
        finally
        {
            Interlocked.Decrement(ref _pendingLineReprices);
        }
    }

    /// <summary>Bekleyen satir fiyatlamalarini en fazla 2 sn bekler; bitmediyse false.</summary>
    private async Task<bool> DrainPendingLineRepricesAsync()
    {
        // The wait is at most 20 checks 100 ms apart, about two seconds, and stops early once the
        // counter reaches zero.
        for (var i = 0; i < 20 && Volatile.Read(ref _pendingLineReprices) > 0; i++)
            await Task.Delay(100);
        return Volatile.Read(ref _pendingLineReprices) == 0;
    }
}
