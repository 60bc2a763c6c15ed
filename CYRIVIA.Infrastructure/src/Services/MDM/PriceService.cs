/*
 * Resolves a product's sales unit price for a customer, branch and quantity. Every public method
 * opens a context and calls CozAsync. CozAsync collects candidate price-list ids from the branch
 * and customer records and their parent customers, loads the matching sales lists, orders them,
 * and returns the first list item that fits the quantity. That price is converted to tax-exclusive
 * when the list includes tax. When no list fits, the product's list price is used if it is
 * positive; otherwise CozAsync returns null, which callers turn into a failure, an omitted entry
 * or 0.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Satış fiyatı çözümleme. Aday fiyat listeleri sırasıyla denenir: şubenin listesi, müşterinin
/// listesi, üst (merkez) müşterinin listesi, müşteriye ait listeler, varsayılan satış listeleri
/// (önceliğe göre). Listede geçerli (tarih aralığında) ve miktar kademesine uyan kalem varsa
/// fiyat oradan alınır; birden çok kademe uyuyorsa en büyük alt sınırlı olan kazanır. Hiçbir
/// listede yoksa ürünün liste fiyatı kullanılır. KDV dahil listelerin fiyatı KDV hariçe çevrilir.
/// </summary>
public class PriceService : IPriceService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PriceService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns the full result with tax and source; a null from the resolver becomes a failure
    /// naming the product id.
    /// </summary>
    public async Task<Result<SalesPriceResult>> GetSalesPriceAsync(int customerId, int productId, decimal quantity, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var sonuc = await CozAsync(context, customerId, null, productId, quantity, ct);
        return sonuc == null
            ? Result<SalesPriceResult>.Failure($"Ürün için fiyat bulunamadı: {productId}")
            : Result<SalesPriceResult>.Success(sonuc);
    }

    public async Task<Result<decimal>> GetProductPriceAsync(int customerId, int productId, decimal quantity, CancellationToken ct = default)
    {
        var sonuc = await GetSalesPriceAsync(customerId, productId, quantity, ct);
        // Keeps only the unit price and passes any failure message through.
        return sonuc.IsSuccess ? Result<decimal>.Success(sonuc.Data!.UnitPrice) : Result<decimal>.Failure(sonuc.ErrorMessage!);
    }

    /// <summary>
    /// Each distinct product is priced for quantity 1 in one shared context; products without a
    /// price are left out of the dictionary rather than set to 0.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetSalesPricesAsync(int customerId, List<int> productIds, CancellationToken ct = default)
    {
        var fiyatlar = new Dictionary<int, decimal>();
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        foreach (var productId in productIds.Distinct())
        {
            var sonuc = await CozAsync(context, customerId, null, productId, 1m, ct);
            if (sonuc != null) fiyatlar[productId] = sonuc.UnitPrice;
        }
        return fiyatlar;
    }

    public async Task<Result<decimal>> GetBasePriceAsync(int productId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // With no customer or branch, only default lists and the product list price can apply.
        var sonuc = await CozAsync(context, null, null, productId, 1m, ct);
        return sonuc == null
            ? Result<decimal>.Failure($"Ürün için fiyat bulunamadı: {productId}")
            : Result<decimal>.Success(sonuc.UnitPrice);
    }

    public async Task<decimal> GetGuncelBirimFiyatAsync(Product product, string? genelMudur, string? finansSorumlusu,
        SatirFiyatKapsami kapsam, int customerId, int? branchId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var sonuc = await CozAsync(context, customerId, branchId, product.Id, 1m, ct);
        // Quantity is 1; when nothing resolves, the passed product's ListPrice is used, then 0.
        return sonuc?.UnitPrice ?? product.ListPrice ?? 0m;
    }

    private static async Task<SalesPriceResult?> CozAsync(CyriviaDbContext context, int? customerId, int? branchId,
        int productId, decimal quantity, CancellationToken ct)
    {
        // Tax is included because its rate is the fallback for items without their own tax.
        var product = await context.Set<Product>().AsNoTracking().Include(p => p.Tax)
            .FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product == null) return null;

        var adaylar = new List<int>();
        // Branch comes first, then customer. Null and non-positive ids are dropped and an id given
        // twice is kept once; e.g. branch 12 and customer 7 give [12, 7].
        var partnerIds = new[] { branchId, customerId }.Where(i => i is > 0).Select(i => i!.Value).Distinct().ToList();
        if (partnerIds.Count > 0)
        {
            var partnerler = await context.Set<BusinessPartner>().AsNoTracking()
                .Where(b => partnerIds.Contains(b.Id))
                .Select(b => new { b.Id, b.PriceListId, b.ParentCustomerId })
                .ToListAsync(ct);
            // For each partner, its own list is added first and then its parent customer's list,
            // so the order is branch, branch parent, customer, customer parent. A partner that is
            // not found adds nothing.
            foreach (var id in partnerIds)
            {
                var b = partnerler.FirstOrDefault(x => x.Id == id);
                if (b?.PriceListId is int l) adaylar.Add(l);
                if (b?.ParentCustomerId is int ust)
                {
                    // Each parent costs one extra query.
                    var ustListe = await context.Set<BusinessPartner>().AsNoTracking()
                        .Where(x => x.Id == ust).Select(x => x.PriceListId).FirstOrDefaultAsync(ct);
                    if (ustListe is int ul) adaylar.Add(ul);
                }
            }
        }

        // Local date; lists and items must be in effect today.
        var bugun = DateTime.Today;
        // A list qualifies if it is a candidate, is owned by the customer, or is a default list,
        // and it must also be an active, date-valid sales list.
        var listeler = await context.Set<PriceList>().AsNoTracking()
            .Where(l => l.IsActive && !l.IsDeleted && l.ListType == PriceListType.Satis
                        && l.EffectiveDate <= bugun && (l.ExpiryDate == null || l.ExpiryDate >= bugun)
                        && (adaylar.Contains(l.Id)
                            || (customerId != null && l.CustomerOwnerId == customerId)
                            || l.IsDefault))
            .Select(l => new { l.Id, l.Code, l.Name, l.IsDefault, l.Priority, l.CustomerOwnerId, l.IsTaxInclusive })
            .ToListAsync(ct);

        // Lists are ordered by candidate position as collected, then customer-owned lists, then
        // lower Priority, then lower Id. For example, with no candidates, default lists of
        // priority 1 and 2 are tried in that order.
        var sirali = listeler
            .OrderBy(l => adaylar.IndexOf(l.Id) is var i && i >= 0 ? i : int.MaxValue)
            .ThenBy(l => l.CustomerOwnerId != null && l.CustomerOwnerId == customerId ? 0 : 1)
            .ThenBy(l => l.Priority)
            .ThenBy(l => l.Id)
            .ToList();
        if (sirali.Count > 0)
        {
            var listeIds = sirali.Select(l => l.Id).ToList();
            // Items for all listed lists are loaded in one query and filtered per list in memory.
            var kalemler = await context.Set<PriceListItem>().AsNoTracking().Include(i => i.Tax)
                .Where(i => listeIds.Contains(i.PriceListId) && i.ProductId == productId && !i.IsDeleted && i.IsActive
                            && (i.EffectiveDate == null || i.EffectiveDate <= bugun)
                            && (i.ExpiryDate == null || i.ExpiryDate >= bugun))
                .ToListAsync(ct);
            foreach (var liste in sirali)
            {
                // Null limits are open-ended, and among the tiers that fit, the highest minimum
                // wins; e.g. tiers starting at nothing, 10 and 50 with quantity 20 pick the 10
                // tier.
                var kalem = kalemler
                    .Where(i => i.PriceListId == liste.Id
                                && (i.MinQuantity == null || i.MinQuantity <= quantity)
                                && (i.MaxQuantity == null || i.MaxQuantity >= quantity))
                    .OrderByDescending(i => i.MinQuantity ?? 0m)
                    .FirstOrDefault();
                // A list without a fitting item passes to the next list.
                if (kalem == null) continue;
                // The rate comes from the item's tax, else the product's, else 0.
                var oran = kalem.Tax?.Rate ?? product.Tax?.Rate ?? 0m;
                // Tax-inclusive prices have the tax divided out and are rounded to four places,
                // e.g. 118 at 18 % gives 100.0000.
                var fiyat = liste.IsTaxInclusive ? Math.Round(kalem.UnitPrice / (1m + oran / 100m), 4) : kalem.UnitPrice;
                return new SalesPriceResult
                {
                    UnitPrice = fiyat,
                    TaxRate = oran,
                    TaxId = kalem.TaxId ?? product.TaxId,
                    PriceListId = liste.Id,
                    PriceSource = $"Fiyat Listesi: {liste.Code} - {liste.Name}"
                };
            }
        }

        // The product's list price is used only when it is above 0.
        if (product.ListPrice is > 0m)
        {
            return new SalesPriceResult
            {
                UnitPrice = product.ListPrice.Value,
                TaxRate = product.Tax?.Rate ?? 0m,
                TaxId = product.TaxId,
                PriceSource = "Ürün Liste Fiyatı"
            };
        }
        return null;
    }
}
