/*
 * Wizard-step flags, reloading a saved draft sales order into the cart and the editable order
 * grid, per-customer discount shortcut chips, and repeating a customer's most recent order with
 * fresh prices. LoadDraftAsync reads one order that is still in Draft status through a short-lived
 * database context. It fills the header fields, rebuilds both Cart and OrderLines, then loads the
 * toolbar data in parallel (discount shortcuts included) and moves the wizard to step 2.
 * RepeatLastOrderAsync replaces the Cart contents line by line, asking the price and discount
 * services about each product. Both use SelectedCustomer and report progress through IsLoading,
 * SetError and SetSuccess.
 */
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using ZXing;
using ZXing.Windows.Compatibility;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    #region Wizard Step Navigation

    /// <summary>
    /// Wizard step navigation state
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;

    /// <summary>
    /// These button flags all start false, so nothing is enabled until some validation sets them.
    /// </summary>
    [ObservableProperty]
    private bool _canGoNext = false;

    [ObservableProperty]
    private bool _canGoPrevious = false;

    [ObservableProperty]
    private bool _canSave = false;

    [ObservableProperty]
    private bool _canSaveDraft = false;

    /// <summary>
    /// Taslak kaydedildiğinde ya da yüklendiğinde SO Id'si burada tutulur.
    /// </summary>
    [ObservableProperty]
    private int? _draftOrderId;

    #endregion

    /// <summary>
    /// Mevcut bir taslak siparişi yükler.
    /// Sipariş taslak değilse (artık Onaylandı) hata verir.
    /// </summary>
    public async Task LoadDraftAsync(int orderId)
    {
        // The try wraps the whole load, so a database or mapping failure becomes an error message,
        // and the finally clears IsLoading even after the early return.
        try
        {
            IsLoading = true;

            // The context is disposed when the method ends; the entities outlive it, so only the
            // navigation properties listed in the Includes are available on them.
            using var context = await _contextFactory.CreateDbContextAsync();
            // The Draft status filter means an order that has moved to any other status gives
            // null, exactly like an unknown id.
            var order = await context.SalesOrders
                .Include(o => o.Customer)
                .Include(o => o.CustomerBranch)
                .Include(o => o.Currency)
                .Include(o => o.PaymentTerm)
                .Include(o => o.Details)
                    .ThenInclude(d => d.Product)
                .Include(o => o.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(o => o.Id == orderId && o.Status == OrderStatus.Draft);

            // When nothing is found, DraftOrderId and the current form contents are left as they
            // were.
            if (order == null) { SetError("Taslak sipariş bulunamadı."); return; }

            // DraftOrderId is set before any field is filled, so a failure later in this call
            // still leaves it pointing at this order.
            DraftOrderId = orderId;

            // Müşteri ve başlık alanlarını doldur
            var customer = Customers.FirstOrDefault(c => c.Id == order.CustomerId);
            // If the order's customer is not in the loaded Customers list, that entity is inserted
            // at the top so SelectedCustomer refers to an item the list contains.
            if (customer == null && order.Customer != null)
            {
                Customers.Insert(0, order.Customer);
                customer = order.Customer;
            }
            SelectedCustomer = customer;
            _draftPaymentTermId = order.PaymentTermId;
            _draftBranchId      = order.CustomerBranchId;
            OrderDate = order.OrderDate;
            RequestedDeliveryDate = order.RequestedDeliveryDate;
            Notes = order.Notes;

            // A CurrencyId of zero or less leaves SelectedCurrency unchanged; an id missing from
            // Currencies sets it to null.
            if (order.CurrencyId > 0)
                SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == order.CurrencyId);

            // Without a payment term id the selection is left as is; an id missing from
            // PaymentTerms sets it to null.
            if (order.PaymentTermId.HasValue)
                SelectedPaymentTerm = PaymentTerms.FirstOrDefault(p => p.Id == order.PaymentTermId.Value);

            // Map persisted details to cart
            Cart.Clear();
            foreach (var detail in order.Details)
            {
                // Cart lines copy the stored quantity, price, discount and package data without
                // re-pricing; a detail whose product or unit did not load gets empty codes.
                Cart.Add(new CartLineItem
                {
                    Product = detail.Product,
                    ProductId = detail.ProductId,
                    ProductCode = detail.Product?.ProductCode ?? "",
                    ProductName = detail.Product?.ProductName ?? "",
                    Quantity = detail.OrderedQuantity,
                    UnitPrice = detail.UnitPrice,
                    DiscountPercentage = detail.DiscountPercentage,
                    Unit = detail.Unit,
                    UnitId = detail.UnitId,
                    UnitCode = detail.Unit?.UnitCode ?? "",
                    CaseQuantity = detail.CaseQuantity,
                    UnitsPerCase = detail.UnitsPerCase,
                    PackageDefinitionId = detail.PackageDefinitionId
                });
            }
            // Cart lines follow the Details collection's own order, while the grid below is sorted
            // by LineNumber.
            RecalculateTotals();

            OrderLines.Clear();
            // OrderLines holds the detail entities themselves, so the normalised case and extra
            // values written below show up directly in the grid.
            foreach (var d in order.Details.OrderBy(d => d.LineNumber))
            {
                // The pack size falls back from the saved UnitsPerCase to the product's
                // PackQuantity, then to 1.
                int pack = d.UnitsPerCase ?? d.Product?.PackQuantity ?? 1;
                decimal caseQty = d.CaseQuantity ?? 0m;
                // For example, 25 ordered with 2 cases of 12 gives 1 extra unit; 3 cases of 12
                // would give -11, so all 25 become loose units with 0 cases.
                decimal extraQty = d.OrderedQuantity - caseQty * pack;
                if (extraQty < 0)
                {
                    caseQty = 0m;
                    extraQty = d.OrderedQuantity;
                }

                // These writes change only the in-memory entities; nothing is saved here.
                d.UnitsPerCase = pack;
                d.CaseQuantity = caseQty;
                d.ExtraQuantity = extraQty;

                OrderLines.Add(d);
                // The package id is recorded per row at load time, keyed by the detail object
                // reference.
                _rowPackageSnapshot[d] = d.PackageDefinitionId;
            }
            // This runs only after every loaded line is in place, and then order totals and
            // command states are computed from the final set of lines.
            EnsureEmptyTemplateRow();
            RecalculateOrderTotals();
            RefreshOrderCommandStates();
            
            // Load UI toolbar data in parallel
            await Task.WhenAll(
                LoadProductDisplayItemsAsync(),
                LoadFrequentProductsAsync(),
                LoadDiscountShortcutsAsync()
            );

            // Step 2: Ürün kesfi; Step 3: Sepet — alanlar dolu, dugmeler Sonraki durumu dogru
            CurrentStep = 2;
            // Validation runs after CurrentStep is set, so it checks step 2 rather than the step
            // the wizard was on before.
            ValidateCurrentStep();
        }
        catch (Exception ex) { SetError($"Taslak yüklenirken hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Ürün chip'i seçildiğinde ActiveDiscountShortcut atanır;
    /// AddToCartCommand bu değeri okuyarak otomatik iskonto ekler.
    /// </summary>
    [RelayCommand]
    private void SetActiveDiscountShortcut(DiscountShortcutGroup? group)
    {
        // Passing null has the same effect as ClearDiscountShortcut.
        ActiveDiscountShortcut = group;
    }

    /// <summary>Aktif iskonto kısayolunu temizler.</summary>
    [RelayCommand]
    private void ClearDiscountShortcut()
    {
        ActiveDiscountShortcut = null;
    }

    /// <summary>
    /// Seçili müşteriye verilmiş iskonto kurallarından grup chip'leri üretir.
    /// Kural tipleri:
    ///   CustomerProduct (2) → ürüne özel chip
    ///   CustomerCategory (3) → kategori özel chip
    /// </summary>
    private async Task LoadDiscountShortcutsAsync()
    {
        // With no customer selected, the existing chips are left unchanged rather than cleared.
        if (SelectedCustomer == null) return;
        try
        {
            var discountsResult = await _discountService.GetCustomerDiscountsAsync(SelectedCustomer.Id);
            // A failed or empty service result clears the chips.
            if (!discountsResult.IsSuccess || discountsResult.Data == null)
            {
                DiscountShortcuts.Clear();
                return;
            }

            var shortcuts = new List<DiscountShortcutGroup>();
            // Inactive rules are dropped before either chip type is built.
            var allActiveDiscounts = discountsResult.Data
                .Where(d => d.IsActive)
                .ToList();

            // ── Ürüne Özel İskontolar (CustomerProduct) ─────────────────
            var productDiscounts = allActiveDiscounts
                .Where(d => d.DiscountType == CYRIVIA.Domain.Entities.Customer.CustomerDiscountType.PRODUCT
                            && d.ProductId.HasValue)
                .ToList();
            // All product rules collapse into one chip. ProductCount counts rules rather than
            // distinct products, and ids are not de-duplicated: two rules for product 7 give a
            // count of 2 and ids [7, 7].
            if (productDiscounts.Count > 0)
            {
                shortcuts.Add(new DiscountShortcutGroup
                {
                    GroupName = "Ürün Özel İskontolar",
                    GroupIcon = "TagOutline",
                    ProductCount = productDiscounts.Count,
                    ProductIds = productDiscounts.Select(d => d.ProductId!.Value).ToList()
                });
            }

            // ── Kategori Bazlı İskontolar (CustomerCategory) ───────────
            var categoryDiscounts = allActiveDiscounts
                .Where(d => d.DiscountType == CYRIVIA.Domain.Entities.Customer.CustomerDiscountType.CATEGORY
                            && d.CategoryId.HasValue)
                .ToList();

            // A context is opened only when category rules exist, and the categories are looked up
            // one query per distinct category id.
            if (categoryDiscounts.Count > 0)
            {
                using var ctx = await _contextFactory.CreateDbContextAsync();

                // Grouping yields one chip per category, however many rules target it.
                foreach (var catGroup in categoryDiscounts.GroupBy(d => d.CategoryId!.Value))
                {
                    int catId       = catGroup.Key;
                    var category    = await ctx.Set<CYRIVIA.Domain.Entities.MDM.ProductCategory>()
                                               .FirstOrDefaultAsync(c => c.Id == catId);
                    // Rules whose category row no longer exists are skipped without a chip.
                    if (category == null) continue;

                    // Bu kategoriye ait ürün ID'leri (mevcut yüklü listeden)
                    var productIds  = Products
                        .Where(p => p.CategoryId == category.Id)
                        .Select(p => p.Id)
                        .ToList();

                    // Product ids come from the already-loaded Products list, so a category with
                    // no loaded products still gets a chip with ProductCount 0.
                    shortcuts.Add(new DiscountShortcutGroup
                    {
                        GroupName    = category.CategoryName,
                        GroupIcon    = "ShapeOutline",
                        ProductCount = productIds.Count,
                        ProductIds   = productIds
                    });
                }
            }

            // The collection is replaced in one assignment rather than edited in place; if any
            // exception occurs earlier, the catch leaves the previous chips in place.
            DiscountShortcuts = new ObservableCollection<DiscountShortcutGroup>(shortcuts);
        }
        catch (Exception)
        {
            // İskonto grupları sessizce atlanır — kritik değil
        }
    }

    /// <summary>
    /// Müşterinin en son siparişini getirir ve sepete otomatik ekler
    /// </summary>
    [RelayCommand]
    private async Task RepeatLastOrderAsync()
    {
        // Without a selected customer the command does nothing and shows no message.
        if (SelectedCustomer == null)
            return;

        try
        {
            IsLoading = true;
            ClearError();

            // The query below takes the active order with the latest OrderDate whatever its
            // status, so a draft can be chosen; orders with equal dates have no tie-break.
            using var context = await _contextFactory.CreateDbContextAsync();

            // Müşterinin son siparişini bul
            var lastOrder = await context.Set<SalesOrder>()
                .Include(so => so.Details)
                .ThenInclude(d => d.Product)
                .Include(so => so.Details)
                .ThenInclude(d => d.Unit)
                .Where(so => so.CustomerId == SelectedCustomer.Id && so.IsActive)
                .OrderByDescending(so => so.OrderDate)
                .FirstOrDefaultAsync();

            // When there is no earlier order, the cart is left untouched.
            if (lastOrder == null)
            {
                SetError("Bu müşteri için önceki sipariş bulunamadı!");
                return;
            }

            // Sepeti temizle
            Cart.Clear();

            // Her detay için sepete ekle
            foreach (var detail in lastOrder.Details.OrderBy(d => d.LineNumber))
            {
                // Details whose product or unit did not load are dropped. LineNumber is Cart.Count
                // + 1, so the kept lines are numbered consecutively without gaps.
                if (detail.Product == null || detail.Unit == null)
                    continue;

                // Güncel fiyatı al
                var priceResult = await _priceService.GetProductPriceAsync(
                    SelectedCustomer.Id,
                    detail.ProductId,
                    detail.OrderedQuantity);

                // If the price lookup fails, the unit price stored on the old order is used.
                decimal currentPrice = priceResult.IsSuccess ? priceResult.Data : detail.UnitPrice;
                decimal finalPrice = currentPrice;
                decimal discountPercentage = 0m;
                decimal discountAmount = 0m;
                string discountBreakdown = "İskonto Yok";

                // İndirim hesapla
                var discountResult = await _discountService.CalculateDiscountAsync(
                    SelectedCustomer.Id,
                    detail.ProductId,
                    currentPrice,
                    detail.OrderedQuantity);

                // If the discount call fails, the final price stays at the current price with 0%
                // discount and the text "İskonto Yok".
                if (discountResult.IsSuccess && discountResult.Data != null)
                {
                    var discount = discountResult.Data;
                    finalPrice = discount.FinalPrice;
                    discountPercentage = discount.TotalDiscountPercentage;
                    // TotalDiscountAmount is treated as a per-unit figure here: 2.50 off with a
                    // quantity of 4 gives 10.
                    discountAmount = discount.TotalDiscountAmount * detail.OrderedQuantity;
                    discountBreakdown = FormatDiscountBreakdown(discount);
                }

                // Hesapla
                decimal lineTotal = finalPrice * detail.OrderedQuantity;
                // Tax is taken on the discounted total: a final price of 8 × 5 units = 40, and at
                // a 20% rate the tax is 8, giving 48 with tax.
                decimal taxAmount = lineTotal * (detail.TaxRate / 100m);

                // Sepete ekle
                Cart.Add(new CartLineItem
                {
                    LineNumber = Cart.Count + 1,
                    Product = detail.Product,
                    ProductId = detail.ProductId,
                    ProductCode = detail.Product.ProductCode,
                    ProductName = detail.Product.ProductName,
                    Unit = detail.Unit,
                    UnitId = detail.UnitId,
                    UnitCode = detail.Unit.UnitCode,
                    Quantity = detail.OrderedQuantity,
                    UnitPrice = currentPrice,
                    DiscountPercentage = discountPercentage,
                    DiscountAmount = discountAmount,
                    DiscountBreakdown = discountBreakdown,
                    TaxRate = detail.TaxRate,
                    TaxAmount = taxAmount,
                    LineTotal = lineTotal,
                    LineTotalWithTax = lineTotal + taxAmount,
                    CaseQuantity = detail.CaseQuantity,
                    UnitsPerCase = detail.UnitsPerCase,
                    PackageDefinitionId = detail.PackageDefinitionId
                });
            }

            // Toplamları güncelle
            RecalculateTotals();
            // CartItemCount is raised explicitly, alongside the recalculated totals, after the
            // cart has been rebuilt.
            OnPropertyChanged(nameof(CartItemCount));
            ValidateCurrentStep();

            // The message shows the source order's number and its date in dd.MM.yyyy form.
            SetSuccess($"Son sipariş tekrarlandı: {lastOrder.OrderNumber} ({lastOrder.OrderDate:dd.MM.yyyy})");
        }
        catch (Exception ex)
        {
            // An exception partway through the loop leaves the cart holding only the lines added
            // before it.
            SetError($"Sipariş tekrarlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
