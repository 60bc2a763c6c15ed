/*
 * Builds the selected customer's product list for the sales order screen from a shared product
 * pool. Products is queried only when it is empty, so later calls reuse it. Each call then opens a
 * fresh context and reads the customer's date-valid assignments, discounts, stock, open production
 * orders, sales prices and package definitions. These are merged into one ProductDisplayItem per
 * pool product. The result replaces DisplayProducts, FilteredDisplayProducts, Categories and
 * MaxDiscountTier, and errors are reported through SetError instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// CreateSalesOrderViewModel – Urun yukleme. Products toplu havuzdur,
/// DisplayProducts secili musteri icin hazirlanan gorunumdur.
/// </summary>
public partial class CreateSalesOrderViewModel
{
    /// <summary>
    /// Secili musteri icin urunleri yukler: havuz bossa once satisa uygun aktif
    /// urunleri ceker, sonra atamalari, iskontolari, stok ve planli uretimi
    /// okuyup DisplayProducts'i kurar. Musteri "yalniz atanmis urunler"
    /// bayragina sahipse havuz atanmis urunlerle sinirlanir.
    /// </summary>
    private async Task LoadProductDisplayItemsAsync()
    {
        // Without a customer there is nothing to price or filter, so the method leaves the current
        // lists untouched.
        if (SelectedCustomer is null)
            return;

        // The flag is set before the try so the finally block always clears it, even when loading
        // fails.
        IsLoadingProducts = true;
        ClearError();
        try
        {
            // The pool is shared across customers; it is reloaded only while empty, so a customer
            // change reuses the products loaded earlier.
            if (Products.Count == 0)
            {
                // This context lives only for the pool query and is disposed at the end of this
                // block; the per-customer reads below use a separate context.
                await using var context = await _contextFactory.CreateDbContextAsync();
                try
                {
                    List<Product> products = await context.Set<Product>()
                        .Include(p => p.Tax)
                        .Include(p => p.Category)
                        .Include(p => p.Brand)
                        .Where(p => p.IsActive && !p.IsDeleted
                                    && (p.ProductType == "Mamul"
                                        || p.ProductType == "Ticari"
                                        || p.ProductType == "TICARI MAL"))
                        .OrderBy(p => p.ProductCode)
                        .AsNoTracking()
                        .ToListAsync();

                    Products = new ObservableCollection<Product>(products);
                }
                catch (Exception)
                {
                    // Iliskili tablolarla sorgu basarisiz olursa Include'suz denenir.
                    List<Product> products = await context.Set<Product>()
                        .Where(p => p.IsActive && !p.IsDeleted
                                    && (p.ProductType == "Mamul"
                                        || p.ProductType == "Ticari"
                                        || p.ProductType == "TICARI MAL"))
                        .OrderBy(p => p.ProductCode)
                        .AsNoTracking()
                        .ToListAsync();
                    Products = new ObservableCollection<Product>(products);
                }
            }

            // A HashSet so that a product assigned both directly and through a product list is
            // counted once.
            var assignedProductIds = new HashSet<int>();
            var restrictToAssigned = SelectedCustomer.RestrictToAssignedProducts;

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Both date bounds are inclusive, so an assignment is still valid on its expiry day.
            var today = DateTime.Today;

            // Urun-bazli atamalar (tarih filtreli).
            var directAssignmentIds = await ctx.CustomerProductAssignments
                .Where(a => a.CustomerId == SelectedCustomer.Id
                            && a.ProductId != null
                            && !a.IsDeleted
                            && a.EffectiveDate <= today
                            && a.ExpiryDate >= today)
                .Select(a => a.ProductId!.Value)
                .ToListAsync();
            // Only assignments that point at a single product (ProductId set) contribute here;
            // list-based ones are handled next.
            assignedProductIds.UnionWith(directAssignmentIds);

            // Liste-bazli atamalar: listedeki tum urunler.
            var listItemIds = await ctx.CustomerProductAssignments
                .Where(a => a.CustomerId == SelectedCustomer.Id
                            && a.ProductListId != null
                            && !a.IsDeleted
                            && a.EffectiveDate <= today
                            && a.ExpiryDate >= today)
                .SelectMany(a => a.ProductList!.Items.Select(i => i.ProductId))
                .ToListAsync();
            // Each valid list assignment contributes every item in its list, flattened into plain
            // product ids.
            assignedProductIds.UnionWith(listItemIds);

            var discounts = new List<CustomerDiscountDto>();
            var discountResult = await _discountService.GetCustomerDiscountsAsync(SelectedCustomer.Id);
            // If the discount service fails or returns no data, the list stays empty and every
            // product falls back to its list price.
            if (discountResult.IsSuccess && discountResult.Data != null)
                discounts = discountResult.Data;
            // The first active GENERAL discount is picked once here and used as the last fallback
            // for every product.
            var generalDiscount = discounts.FirstOrDefault(d =>
                d.DiscountType == CustomerDiscountType.GENERAL && d.IsActive);

            // When the customer is not restricted, every pool product is shown, but discounts
            // below still apply only to assigned products.
            var sourceProducts = restrictToAssigned
                ? Products.Where(p => assignedProductIds.Contains(p.Id)).ToList()
                : Products.ToList();

            // Lots with zero or negative availability are excluded before summing. Products
            // without any lot get 0 later through GetValueOrDefault.
            var stockByProduct = await ctx.Set<InventoryLot>()
                .Where(il => !il.IsDeleted && il.AvailableQuantity > 0)
                .GroupBy(il => il.ProductId)
                .Select(g => new { ProductId = g.Key, Total = g.Sum(il => il.AvailableQuantity) })
                .ToDictionaryAsync(x => x.ProductId, x => x.Total);

            // Bekleyen uretim: tamamlanmamis ve iptal edilmemis emirlerin kalan miktari.
            var plannedProduction = await ctx.Set<ProductionOrder>()
                .Where(po => !po.IsDeleted
                             && po.Status != ProductionStatus.Completed
                             && po.Status != ProductionStatus.Cancelled)
                .GroupBy(po => po.ProductId)
                .Select(g => new
                {
                    ProductId = g.Key,
                    PlannedQty = g.Sum(po => po.PlannedQuantity - (po.ActualQuantity ?? 0m)),
                    NearestDate = g.Min(po => po.PlannedStartDate)
                })
                .ToDictionaryAsync(x => x.ProductId, x => x);

            // Categories are taken only from the products actually shown. Products without a
            // loaded category are skipped, and duplicates are removed by Id.
            var categories = sourceProducts
                .Where(p => p.Category != null)
                .Select(p => p.Category!)
                .DistinctBy(c => c.Id)
                .OrderBy(c => c.CategoryName)
                .ToList();
            Categories = new ObservableCollection<ProductCategory>(categories);

            var salesPrices = new Dictionary<int, decimal>();
            try
            {
                // The price service receives only the ids of the products being shown, for this
                // customer.
                salesPrices = await _priceService.GetSalesPricesAsync(
                    SelectedCustomer.Id, sourceProducts.Select(p => p.Id).ToList());
            }
            catch
            {
                // Fiyat alinamazsa urunun liste fiyati kullanilir.
            }

            var displayItems = new List<ProductDisplayItem>();
            foreach (var product in sourceProducts)
            {
                // TaxRate falls back to 20 when the product has no Tax loaded. ListPrice takes the
                // customer sales price only if one exists and is above zero; otherwise it uses the
                // product's ListPrice, or 0 when that is null.
                var item = new ProductDisplayItem
                {
                    ProductId = product.Id,
                    ProductCode = product.ProductCode,
                    ProductName = product.ProductName,
                    CategoryName = product.Category?.CategoryName,
                    BrandName = product.Brand?.BrandName,
                    ImageUrl = product.ImageUrl,
                    PackQuantity = product.PackQuantity,
                    TaxRate = product.Tax?.Rate ?? 20m,
                    BaseUnitId = product.BaseUnitId,
                    ListPrice = salesPrices.TryGetValue(product.Id, out var salesPrice) && salesPrice > 0
                        ? salesPrice
                        : product.ListPrice ?? 0m,
                    Product = product,
                    NetWeight = product.NetWeight,
                    GrossWeight = product.GrossWeight,
                    RequiresLotTracking = product.RequiresLotTracking,
                    RequiresExpiryDate = product.RequiresExpiryDate,
                    ShelfLifeDays = product.ShelfLifeDays,
                    GTIN = product.GTIN,
                    RequiresTemperatureControl = product.RequiresTemperatureControl,
                    MinTemperature = product.MinTemperature,
                    MaxTemperature = product.MaxTemperature,
                    StockQuantity = stockByProduct.GetValueOrDefault(product.Id, 0m),
                    IsAssignedProduct = assignedProductIds.Contains(product.Id)
                };

                // Products with no open production order keep the item's default planned quantity
                // and date.
                if (plannedProduction.TryGetValue(product.Id, out var production))
                {
                    item.PlannedProductionQty = production.PlannedQty;
                    item.NearestProductionDate = production.NearestDate;
                }

                // Discounts apply only to assigned products that are not discount-exempt; every
                // other product sells at its list price.
                if (item.IsAssignedProduct && !product.IsDiscountExempt)
                {
                    // Oncelik: urun iskontosu > kategori iskontosu > genel iskonto.
                    var productDiscount = discounts.FirstOrDefault(d =>
                        d.DiscountType == CustomerDiscountType.PRODUCT
                        && d.ProductId == product.Id
                        && d.IsActive);
                    // Matches on the product's CategoryId, so a product without a category can
                    // still match a category discount whose CategoryId is also null.
                    var categoryDiscount = discounts.FirstOrDefault(d =>
                        d.DiscountType == CustomerDiscountType.CATEGORY
                        && d.CategoryId == product.CategoryId
                        && d.IsActive);
                    var discount = productDiscount ?? categoryDiscount ?? generalDiscount;

                    if (discount != null)
                    {
                        // Only tiers above zero are kept, so an item's tier count can be smaller
                        // than three.
                        var tiers = new List<decimal>();
                        if (discount.Discount1Percentage > 0) tiers.Add(discount.Discount1Percentage);
                        if (discount.Discount2Percentage > 0) tiers.Add(discount.Discount2Percentage);
                        if (discount.Discount3Percentage > 0) tiers.Add(discount.Discount3Percentage);
                        item.Discounts = tiers;

                        // Tiers are applied in sequence, not added. With tiers of 10 and 5, the
                        // multiplier is 0.9 × 0.95 = 0.855. A list price of 100 then gives a
                        // NetPrice of 85.50 and a TotalDiscountPercentage of 14.50.
                        var multiplier = 1m;
                        foreach (var tier in tiers)
                            multiplier *= 1m - tier / 100m;

                        item.NetPrice = Math.Round(item.ListPrice * multiplier, 2);
                        item.TotalDiscountPercentage = Math.Round((1m - multiplier) * 100m, 2);
                        // DiscountSource is set even if all tiers are zero, in which case the
                        // multiplier stays 1 and NetPrice equals ListPrice.
                        item.DiscountSource = discount.DiscountType switch
                        {
                            CustomerDiscountType.PRODUCT => "Product",
                            CustomerDiscountType.CATEGORY => "Category",
                            CustomerDiscountType.GENERAL => "General",
                            _ => ""
                        };
                    }
                    else
                    {
                        item.NetPrice = item.ListPrice;
                    }
                }
                else
                {
                    item.NetPrice = item.ListPrice;
                }

                displayItems.Add(item);
            }

            try
            {
                // Package definitions are requested in one call for all displayed product ids.
                var packageDefinitions = await _packageDefinitionProvider.GetActiveDefinitionsAsync(
                    displayItems.Select(d => d.ProductId).Distinct().ToList());
                _packageOptionsByProduct = AmbalajCozumu.KoliSozluguKur(packageDefinitions);
                foreach (var item in displayItems)
                {
                    if (_packageOptionsByProduct.TryGetValue(item.ProductId, out var options) && options.Count != 0)
                    {
                        item.PackageOptions = new ObservableCollection<PackageDefinitionDto>(options);
                        // The definition marked IsDefault is preselected; if none is marked, the
                        // first option is used. Empty option lists are skipped, so options[0] is
                        // always present.
                        item.SelectedPackageOption = options.FirstOrDefault(o => o.IsDefault) ?? options[0];
                    }
                }
            }
            catch (Exception)
            {
                // Paket tanimlari yuklenemezse urunler paket secenegi olmadan listelenir.
            }

            // Subscribers are notified only when the order already holds lines with a product,
            // after the new display items have been priced.
            if (OrderLines.Any(l => l.ProductId > 0))
                RefreshLinesRequested?.Invoke();

            // Sorting descending on a bool puts assigned products first; within each group,
            // products are ordered by code.
            displayItems = displayItems
                .OrderByDescending(d => d.IsAssignedProduct)
                .ThenBy(d => d.ProductCode)
                .ToList();
            DisplayProducts = new ObservableCollection<ProductDisplayItem>(displayItems);
            FilteredDisplayProducts = new ObservableCollection<ProductDisplayItem>(displayItems);
            // MaxDiscountTier is the largest tier count of any item, but never below 1. With no
            // items, or no discounted items, it is 1.
            MaxDiscountTier = displayItems.Count > 0 ? displayItems.Max(i => i.Discounts.Count) : 1;
            if (MaxDiscountTier == 0)
                MaxDiscountTier = 1;

            // Diagnostics run only when nothing is shown. They distinguish an empty pool from a
            // restricted customer with no matching assignments.
            if (displayItems.Count == 0)
            {
                if (Products.Count == 0)
                {
                    // IgnoreQueryFilters counts every product row. The next count applies the
                    // context's global filters, and the eligible count also applies the active and
                    // type conditions used by the pool query.
                    var totalInDb = await ctx.Set<Product>().IgnoreQueryFilters().CountAsync();
                    var activeFiltered = await ctx.Set<Product>().CountAsync();
                    var eligible = await ctx.Set<Product>()
                        .Where(p => p.IsActive
                                    && (p.ProductType == "Mamul"
                                        || p.ProductType == "Ticari"
                                        || p.ProductType == "TICARI MAL"))
                        .CountAsync();
                    var typeCounts = await ctx.Set<Product>()
                        .IgnoreQueryFilters()
                        .GroupBy(p => p.ProductType)
                        .Select(g => new { Type = g.Key, Count = g.Count() })
                        .ToListAsync();
                    var typeSummary = string.Join(", ", typeCounts.Select(t => $"{t.Type}:{t.Count}"));
                    SetError($"Ürün havuzu boş! DB toplam: {totalInDb}, aktif(filter): {activeFiltered}, "
                             + $"satışa uygun: {eligible}, tipler: [{typeSummary}]");
                }
                else if (restrictToAssigned)
                {
                    // These counts ignore assignment dates and list-based assignments. The message
                    // can then be compared with directAssignmentIds.Count, which is date-filtered.
                    var totalAssignments = await ctx.CustomerProductAssignments
                        .CountAsync(a => a.CustomerId == SelectedCustomer.Id && a.ProductId != null);
                    var deletedAssignments = await ctx.CustomerProductAssignments
                        .CountAsync(a => a.CustomerId == SelectedCustomer.Id && a.ProductId != null && a.IsDeleted);
                    SetError($"Bu müşteri için tanımlı ürün bulunamadı. "
                             + $"(DB'de toplam atama: {totalAssignments}, silinen: {deletedAssignments}, "
                             + $"tarih filtreli: {directAssignmentIds.Count}, ürün havuzu: {Products.Count})");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure outside the price and package blocks ends up here. The display lists
            // keep whatever they held before this call.
            SetError("Ürün listesi yüklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoadingProducts = false;
        }
    }
}
