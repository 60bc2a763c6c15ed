/*
 * Lists, searches and edits product barcode rows on top of ProductRecordsViewModel. The base class
 * supplies the product filter and the lookups. This class supplies the query, the search
 * predicate, the default sort, the defaults for a new row and the save check. Soft-deleted rows
 * are never loaded, and when a product is picked as the filter only that product's barcodes load.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ürün barkodları: EAN/GTIN, paketleme seviyesi ve miktar.</summary>
public partial class ProductBarcodesViewModel : ProductRecordsViewModel<ProductBarcode>
{
    /// <summary>
    /// Enum.GetValues returns every BarcodeType member in declaration order. The list is built once
    /// per instance and feeds the editing form's choices.
    /// </summary>
    public IReadOnlyList<BarcodeType> BarcodeTypes { get; } = Enum.GetValues<BarcodeType>();
    public IReadOnlyList<PackagingLevel> PackagingLevels { get; } = Enum.GetValues<PackagingLevel>();

    public override string RequiredPermissionCode => "MDM.BARCODES.VIEW";

    public ProductBarcodesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Barkodlar", "Ürün barkodları ve GTIN tanımları", "Barcode") { }

    protected override IQueryable<ProductBarcode> GetBaseQuery(CyriviaDbContext context)
    {
        var query = context.ProductBarcodes.AsNoTracking().Include(b => b.Product).Include(b => b.Unit).Where(b => !b.IsDeleted);
        // FilterProductId is null when no product is chosen, so the query is returned unfiltered
        // and every non-deleted barcode is listed.
        return FilterProductId is int productId ? query.Where(b => b.ProductId == productId) : query;
    }

    protected override IQueryable<ProductBarcode> ApplySearchFilter(IQueryable<ProductBarcode> query, string searchText)
    {
        // Both the term and each searched column are lower-cased, so matching ignores case.
        // Barcode is matched directly, while GTIN and the included product's fields are checked
        // for null first.
        var arama = searchText.ToLower();
        return query.Where(b => b.Barcode.ToLower().Contains(arama)
            || (b.GTIN != null && b.GTIN.ToLower().Contains(arama))
            || (b.Product != null && b.Product.ProductName != null && b.Product.ProductName.ToLower().Contains(arama))
            || (b.Product != null && b.Product.ProductCode != null && b.Product.ProductCode.ToLower().Contains(arama)));
    }

    protected override System.Linq.Expressions.Expression<Func<ProductBarcode, object>> GetDefaultOrderExpression() => b => b.Barcode;

    /// <summary>
    /// A new row is pre-bound to the filtered product. Without a filter ProductId is 0, which
    /// ValidateEntity rejects until a product is chosen.
    /// </summary>
    protected override ProductBarcode CreateNewEntity() => new() { ProductId = FilterProductId ?? 0 };

    protected override bool ValidateEntity(ProductBarcode entity)
    {
        if (entity.ProductId == 0 || string.IsNullOrWhiteSpace(entity.Barcode))
        {
            SetError("Ürün ve barkod zorunludur.");
            return false;
        }
        return true;
    }
}
