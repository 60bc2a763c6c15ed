/*
 * Maintains product cost cards with the shared product-record flow. It gives new cards a default
 * date and currency, and recomputes totals and percentages from the individual cost items just
 * before each save. Listing is limited to non-deleted cards, and to the filtered product when one
 * is chosen. Search covers the cost code and the product name.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ürün maliyet kartları: maliyet kalemleri, toplamlar ve oranlar.</summary>
public partial class ProductCostsViewModel : ProductRecordsViewModel<ProductCost>
{
    public IReadOnlyList<CostType> CostTypes { get; } = Enum.GetValues<CostType>();
    public IReadOnlyList<CostStatus> CostStatuses { get; } = Enum.GetValues<CostStatus>();

    public ProductCostsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Maliyetler", "Ürün maliyet kartları", "Calculator") { }

    protected override IQueryable<ProductCost> GetBaseQuery(CyriviaDbContext context)
    {
        var query = context.ProductCosts.AsNoTracking().Include(c => c.Product).Include(c => c.Currency).Where(c => !c.IsDeleted);
        return FilterProductId is int productId ? query.Where(c => c.ProductId == productId) : query;
    }

    protected override IQueryable<ProductCost> ApplySearchFilter(IQueryable<ProductCost> query, string searchText)
    {
        var arama = searchText.ToLower();
        return query.Where(c => c.CostCode.ToLower().Contains(arama)
            || (c.Product != null && c.Product.ProductName != null && c.Product.ProductName.ToLower().Contains(arama)));
    }

    protected override System.Linq.Expressions.Expression<Func<ProductCost, object>> GetDefaultOrderExpression() => c => c.CostCode;

    /// <summary>
    /// A new card takes today's date and the currency coded TRY. If there is none it falls back to
    /// the first loaded currency, and to 0 if Currencies is still empty. A CurrencyId of 0 fails
    /// ValidateEntity.
    /// </summary>
    protected override ProductCost CreateNewEntity() => new()
    {
        ProductId = FilterProductId ?? 0,
        EffectiveDate = DateTime.Today,
        CurrencyId = Currencies.FirstOrDefault(c => c.CurrencyCode == "TRY")?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0
    };

    protected override bool ValidateEntity(ProductCost entity)
    {
        // A card needs a product, a currency and a non-blank cost code. An id of 0 counts as not
        // chosen.
        if (entity.ProductId == 0 || entity.CurrencyId == 0 || string.IsNullOrWhiteSpace(entity.CostCode))
        {
            SetError("Ürün, maliyet kodu ve para birimi zorunludur.");
            return false;
        }
        return true;
    }

    /// <summary>Toplamlar ve oranlar kalemlerden hesaplanıp kaydedilir.</summary>
    protected override Task SaveAsync()
    {
        var c = EditingItem;
        // The totals build on each other. Direct cost is material plus direct labour.
        // Manufacturing cost adds indirect labour, overhead, depreciation, energy, packaging,
        // quality and waste. Total cost adds logistics. For example, material 60, direct labour
        // 20, overhead 10, logistics 10 and all others 0 give 80, 90 and 100.
        c.TotalDirectCost = c.MaterialCost + c.DirectLaborCost;
        c.TotalManufacturingCost = c.TotalDirectCost + c.IndirectLaborCost + c.OverheadCost + c.DepreciationCost
            + c.EnergyCost + c.PackagingCost + c.QualityCost + c.WasteCost;
        c.TotalCost = c.TotalManufacturingCost + c.LogisticsCost;
        // Percentages are recomputed only when the total is non-zero, which avoids dividing by
        // zero. With a zero total, whatever percentages the card already held are left unchanged.
        if (c.TotalCost != 0)
        {
            // With the figures above, material is 60 / 100 × 100 = 60.00, labour is (20 + 0) / 100
            // × 100 = 20.00 and overhead is 10.00, each rounded to two decimals.
            c.MaterialCostPercent = Math.Round(c.MaterialCost / c.TotalCost * 100m, 2);
            c.LaborCostPercent = Math.Round((c.DirectLaborCost + c.IndirectLaborCost) / c.TotalCost * 100m, 2);
            c.OverheadCostPercent = Math.Round(c.OverheadCost / c.TotalCost * 100m, 2);
        }
        // The computed values are written onto EditingItem before the base save runs, so the base
        // save works with the updated totals and percentages.
        return base.SaveAsync();
    }
}
