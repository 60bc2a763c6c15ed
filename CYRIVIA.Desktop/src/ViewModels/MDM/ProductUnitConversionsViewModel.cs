/*
 * Maintains per-product unit conversions, each holding a from-unit, a to-unit and a factor. It
 * uses the shared product-record flow with the product filter and soft-delete exclusion. Both unit
 * ends are included in the query for display. A row is valid only with a product, both units and a
 * positive factor.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ürün birim dönüşümleri: bir birimin diğerine çevrim katsayısı.</summary>
public partial class ProductUnitConversionsViewModel : ProductRecordsViewModel<ProductUnitConversion>
{
    public ProductUnitConversionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Birim Dönüşümleri", "Ürün birimleri arası çevrim oranları", "SwapHorizontal") { }

    protected override IQueryable<ProductUnitConversion> GetBaseQuery(CyriviaDbContext context)
    {
        var query = context.ProductUnitConversions.AsNoTracking()
            .Include(c => c.Product).Include(c => c.FromUnit).Include(c => c.ToUnit).Where(c => !c.IsDeleted);
        return FilterProductId is int productId ? query.Where(c => c.ProductId == productId) : query;
    }

    protected override IQueryable<ProductUnitConversion> ApplySearchFilter(IQueryable<ProductUnitConversion> query, string searchText)
    {
        var arama = searchText.ToLower();
        // Only the product name, the product code and the description are searched. Unit names
        // take no part in the match.
        return query.Where(c => (c.Product.ProductName != null && c.Product.ProductName.ToLower().Contains(arama))
            || (c.Product.ProductCode != null && c.Product.ProductCode.ToLower().Contains(arama))
            || (c.Description != null && c.Description.ToLower().Contains(arama)));
    }

    /// <summary>
    /// Rows are ordered by product id, so each product's conversions appear together.
    /// </summary>
    protected override System.Linq.Expressions.Expression<Func<ProductUnitConversion, object>> GetDefaultOrderExpression() => c => c.ProductId;

    /// <summary>
    /// The factor starts at 1, meaning one from-unit equals one to-unit, which already passes the
    /// greater-than-zero check.
    /// </summary>
    protected override ProductUnitConversion CreateNewEntity() => new() { ProductId = FilterProductId ?? 0, ConversionFactor = 1 };

    protected override bool ValidateEntity(ProductUnitConversion entity)
    {
        // A factor of 0 or below, for example 0 or -2, is rejected. The two unit ids are not
        // compared, so the same unit on both sides passes.
        if (entity.ProductId == 0 || entity.FromUnitId == 0 || entity.ToUnitId == 0 || entity.ConversionFactor <= 0)
        {
            SetError("Ürün, iki birim ve sıfırdan büyük bir katsayı zorunludur.");
            return false;
        }
        return true;
    }
}
