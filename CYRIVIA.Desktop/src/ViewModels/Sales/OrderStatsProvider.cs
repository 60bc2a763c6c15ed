using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sipariş + fatura yönetim ekranlarının ortak olarak kullandığı
/// CARİ/ÜRÜN istatistik sorgularını tek yerde tutar.
/// Sorgular AsNoTracking ile salt okunur çalışır.
/// </summary>
public static class OrderStatsProvider
{
    /// <summary>
    /// CARİ istatistikleri: son sipariş tarihi+toplamı, bu yılın başından
    /// itibaren sipariş adedi + tutarı ve toplam sipariş adedi
    /// (iki hariç tutulan durumdaki siparişler sayılmaz).
    /// </summary>
    public static async Task<OrderPartyStats> GetPartyStatsAsync(
        IDbContextFactory<CyriviaDbContext> factory, int customerId, int? branchId)
    {
        await using var db = await factory.CreateDbContextAsync();

        // Cancelled and Completed orders are left out of every figure below, because all three
        // queries start from this filter.
        var filtered = db.SalesOrders.AsNoTracking()
            .Where(o => o.CustomerId == customerId
                        && o.Status != OrderStatus.Cancelled
                        && o.Status != OrderStatus.Completed);

        // With no branch given, orders from all of the customer's branches are counted.
        if (branchId.HasValue)
            filtered = filtered.Where(o => o.CustomerBranchId == branchId.Value);

        var yearStart = new DateTime(DateTime.Today.Year, 1, 1);

        // If two orders share the latest date, which one is picked is not defined, so the total
        // may differ between calls.
        var last = await filtered.OrderByDescending(o => o.OrderDate)
            .Select(o => new { o.OrderDate, o.TotalAmount })
            .FirstOrDefaultAsync();

        // GroupBy on a constant folds every matching order into one group, so count and sum come
        // back in a single query; with no orders this year there is no group and the result is
        // null, which becomes zero below.
        var yearAgg = await filtered.Where(o => o.OrderDate >= yearStart)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Total = g.Sum(o => o.TotalAmount) })
            .FirstOrDefaultAsync();

        var total = await filtered.CountAsync();

        return new OrderPartyStats
        {
            LastOrderDate = last?.OrderDate,
            LastOrderTotal = last?.TotalAmount ?? 0,
            YearOrderCount = yearAgg?.Count ?? 0,
            YearOrderTotal = yearAgg?.Total ?? 0,
            TotalOrderCount = total
        };
    }

    /// <summary>
    /// ÜRÜN istatistikleri: hariç tutulan iki durumdaki siparişler dışında
    /// kalan en son satır (sipariş tarihi), son birim fiyat/iskonto, o
    /// kalemdeki miktar + son 3 ay toplam sipariş miktarı.
    /// </summary>
    public static async Task<ProductSalesInfo> GetProductInfoAsync(
        IDbContextFactory<CyriviaDbContext> factory, int productId, int customerId)
    {
        // Each call opens its own short-lived context, so callers can run these methods side by
        // side without sharing one.
        await using var db = await factory.CreateDbContextAsync();

        var baseQ = db.Set<SalesOrderDetail>().AsNoTracking()
            .Where(d => d.ProductId == productId
                        && d.SalesOrder.CustomerId == customerId
                        && d.SalesOrder.Status != OrderStatus.Cancelled
                        && d.SalesOrder.Status != OrderStatus.Completed);

        // The same tie rule applies here: lines on the same latest date give an undefined pick of
        // price, discount and quantity.
        var last = await baseQ.OrderByDescending(d => d.SalesOrder.OrderDate)
            .Select(d => new
            {
                d.SalesOrder.OrderDate,
                d.UnitPrice,
                d.OrderedQuantity,
                d.DiscountPercentage
            })
            .FirstOrDefaultAsync();

        // AddMonths clamps to the month's end, so on 31 May the window starts on 28 or 29
        // February.
        var threeMonthsAgo = DateTime.Today.AddMonths(-3);
        // Casting to decimal? lets an empty set sum to null instead of throwing, and ?? 0 turns
        // that into zero.
        var last3MonthQty = await baseQ
            .Where(d => d.SalesOrder.OrderDate >= threeMonthsAgo)
            .SumAsync(d => (decimal?)d.OrderedQuantity) ?? 0;

        // Ürün adı liste zaten ProductName taşıyor olsa da, doğrudan idden
        // de okunabilsin diye küçük bir SELECT.
        var name = await db.Set<Product>().Where(p => p.Id == productId)
            .Select(p => p.ProductName).FirstOrDefaultAsync() ?? "";

        return new ProductSalesInfo
        {
            ProductName = name,
            LastSaleDate = last?.OrderDate,
            LastUnitPrice = last?.UnitPrice ?? 0,
            LastDiscountPct = last?.DiscountPercentage ?? 0,
            LastQuantity = last?.OrderedQuantity ?? 0,
            Last3MonthQty = last3MonthQty
        };
    }

    /// <summary>
    /// Vergi oranına göre gruplanmış matrah (<c>LineTotal</c>) / vergi
    /// satırlarını üretir. Genel sürüm başka satır tipleri için de
    /// kullanılabilir.
    /// </summary>
    public static List<CYRIVIA.Desktop.Controls.Invoice.TaxBreakdownRow> BuildTaxRows(
        IEnumerable<SalesOrderDetail> lines)
        => BuildTaxRows(
            lines,
            d => d.ProductId > 0,
            d => d.TaxRate,
            d => d.LineTotal,
            d => d.TaxAmount);

    /// <summary>
    /// Rates are grouped by exact decimal value and listed in ascending order. The label is trimmed
    /// to two decimals, so 18 shows as "%18" and 0.5 as "%0.5".
    /// </summary>
    public static List<CYRIVIA.Desktop.Controls.Invoice.TaxBreakdownRow> BuildTaxRows<T>(
        IEnumerable<T> lines, Func<T, bool> isReal, Func<T, decimal> rate,
        Func<T, decimal> taxBase, Func<T, decimal> tax)
        => lines.Where(isReal).GroupBy(rate).OrderBy(g => g.Key)
            .Select(g => new CYRIVIA.Desktop.Controls.Invoice.TaxBreakdownRow(
                $"%{g.Key:0.##}", g.Sum(taxBase), g.Sum(tax))).ToList();
}
