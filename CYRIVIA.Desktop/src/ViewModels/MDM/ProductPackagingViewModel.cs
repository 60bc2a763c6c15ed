/*
 * Maintains product packaging levels through the shared product-record flow. Only non-deleted rows
 * load, limited to the filtered product when one is chosen. Rows are sorted by packaging code and
 * searched by code, name and product name. A row needs a product, a code and a name before it can
 * be saved.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ürün paketleme seviyeleri: koli / paket içi miktar, ölçü ve ağırlıklar.</summary>
public partial class ProductPackagingViewModel : ProductRecordsViewModel<ProductPackaging>
{
    public IReadOnlyList<PackagingLevel> PackagingLevels { get; } = Enum.GetValues<PackagingLevel>();

    public ProductPackagingViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Paketleme", "Ürün paketleme seviyeleri", "PackageVariant") { }

    protected override IQueryable<ProductPackaging> GetBaseQuery(CyriviaDbContext context)
    {
        var query = context.ProductPackagings.AsNoTracking().Include(p => p.Product).Include(p => p.Unit).Where(p => !p.IsDeleted);
        return FilterProductId is int productId ? query.Where(p => p.ProductId == productId) : query;
    }

    protected override IQueryable<ProductPackaging> ApplySearchFilter(IQueryable<ProductPackaging> query, string searchText)
    {
        var arama = searchText.ToLower();
        // PackagingCode and PackagingName are lower-cased directly. The product name is guarded
        // because the included Product or its name may be null.
        return query.Where(p => p.PackagingCode.ToLower().Contains(arama) || p.PackagingName.ToLower().Contains(arama)
            || (p.Product != null && p.Product.ProductName != null && p.Product.ProductName.ToLower().Contains(arama)));
    }

    protected override System.Linq.Expressions.Expression<Func<ProductPackaging, object>> GetDefaultOrderExpression() => p => p.PackagingCode;

    /// <summary>
    /// A new row is pre-bound to the filtered product, or gets 0 when there is no filter, which
    /// ValidateEntity then rejects.
    /// </summary>
    protected override ProductPackaging CreateNewEntity() => new() { ProductId = FilterProductId ?? 0 };

    protected override bool ValidateEntity(ProductPackaging entity)
    {
        // All three checks must pass. A code or name that is only whitespace counts as empty.
        if (entity.ProductId == 0 || string.IsNullOrWhiteSpace(entity.PackagingCode) || string.IsNullOrWhiteSpace(entity.PackagingName))
        {
            SetError("Ürün, paketleme kodu ve adı zorunludur.");
            return false;
        }
        return true;
    }
}
