/*
 * Keeps the product card's packaging fields in line with the packaging definitions, copies
 * packaging rows to a duplicated product, reports for each product which of the case and pallet
 * fields are locked, and applies bulk updates only to fields that are not locked. Each public
 * method opens its own context from the factory and saves once at the end. The bulk update first
 * reads lock state through UrunPaketBilgileriAsync, in a separate context, and then loads the
 * products it changes as tracked entities.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Ürünün paket tanımları (ProductPackageDefinition) ile ürün kartındaki denormalize paket alanları
/// (koli içi adet = PackQuantity, palet başına koli = CasesPerPallet, koli brüt ağırlığı) ve birim
/// dönüşümleri arasındaki senkron (PackageDefinitionLegacySync). Paket tanımı olan alan kilitlidir:
/// ürün kaydında senkron onu tanımdan yeniden yazar.
/// </summary>
public class ProductPackagingSyncService : IProductPackagingSyncService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public ProductPackagingSyncService(IDbContextFactory<CyriviaDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Selects the active, non-deleted packaging rows of the given products. Callers that only read
    /// add AsNoTracking themselves.
    /// </summary>
    private static IQueryable<ProductPackaging> Ambalajlar(CyriviaDbContext ctx, IEnumerable<int> urunIdler)
        => ctx.Set<ProductPackaging>().Where(p => urunIdler.Contains(p.ProductId) && p.IsActive && !p.IsDeleted);

    public async Task<PackagingSyncResult> SyncLegacyFieldsAsync(int productId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The result comes from PackageDefinitionLegacySync, working on this context. The save
        // that follows writes whatever changes that call leaves pending.
        var sonuc = await PackageDefinitionLegacySync.SyncAsync(ctx, productId, ct);
        await ctx.SaveChangesAsync(ct);
        return sonuc;
    }

    public async Task DuplicateProductChildrenAsync(int sourceProductId, int newProductId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The source rows are read without tracking, so each copy below is a new entity. Id is not
        // copied, so the new rows get their own keys. Only active, non-deleted source rows are
        // copied, and a source with none saves nothing.
        var kaynak = await Ambalajlar(ctx, new[] { sourceProductId }).AsNoTracking().ToListAsync(ct);
        foreach (var a in kaynak)
            ctx.Add(new ProductPackaging
            {
                ProductId = newProductId, PackagingCode = a.PackagingCode, PackagingName = a.PackagingName, Level = a.Level,
                QuantityPerParent = a.QuantityPerParent, TotalBaseQuantity = a.TotalBaseQuantity, Description = a.Description,
                Length = a.Length, Width = a.Width, Height = a.Height, GrossWeight = a.GrossWeight, TareWeight = a.TareWeight,
                UnitId = a.UnitId, CartonProductId = a.CartonProductId,
            });
        await ctx.SaveChangesAsync(ct);
    }

    public async Task<Result<List<UrunPaketBilgisiDto>>> UrunPaketBilgileriAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Each active definition's level comes from its package-type unit code: PLT gives Pallet,
        // KOL gives Case and any other code gives InnerPack.
        var seviyeler = await ctx.ProductPackageDefinitions.Where(d => productIds.Contains(d.ProductId) && d.IsActive && !d.IsDeleted)
            .Select(d => new { d.ProductId, Level = d.PackageTypeUnit.UnitCode == "PLT" ? PackagingLevel.Pallet : d.PackageTypeUnit.UnitCode == "KOL" ? PackagingLevel.Case : PackagingLevel.InnerPack }).ToListAsync(ct);
        // Ids that have no product row are missing from the returned list, and the call still
        // returns Success.
        var urunler = await ctx.Set<Product>().AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.CasesPerPallet, p.PackQuantity, p.GrossWeight }).ToListAsync(ct);
        // A Pallet definition locks CasesPerPallet and a Case definition locks PackQuantity;
        // InnerPack locks neither. Example: a product with definitions in KOL and one other unit
        // gets PackQuantityKilitli true and CasesPerPalletKilitli false. Null codes and names
        // become empty strings.
        return Result<List<UrunPaketBilgisiDto>>.Success(urunler.Select(p => new UrunPaketBilgisiDto
        {
            ProductId = p.Id, ProductCode = p.ProductCode ?? "", ProductName = p.ProductName ?? "",
            CasesPerPallet = p.CasesPerPallet, PackQuantity = p.PackQuantity, GrossWeight = p.GrossWeight,
            CasesPerPalletKilitli = seviyeler.Any(s => s.ProductId == p.Id && s.Level == PackagingLevel.Pallet),
            PackQuantityKilitli = seviyeler.Any(s => s.ProductId == p.Id && s.Level == PackagingLevel.Case),
        }).ToList());
    }

    public async Task<Result> UrunPaletBilgisiGuncelleAsync(IReadOnlyList<UrunPaletGuncellemeDto> guncellemeler, int? userId, string userName, CancellationToken ct = default)
    {
        // An empty list fails before any database work.
        if (guncellemeler.Count == 0) return Result.Failure("Güncellenecek ürün yok.");
        // Only products found by this lookup become keys of kilit, and only those are loaded as
        // tracked entities below.
        var bilgi = await UrunPaketBilgileriAsync(guncellemeler.Select(g => g.ProductId).Distinct().ToList(), ct);
        var kilit = bilgi.Data!.ToDictionary(b => b.ProductId);
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var urunler = await ctx.Set<Product>().Where(p => kilit.Keys.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        foreach (var g in guncellemeler)
        {
            // Returning here skips the final save, so changes already made to earlier products in
            // the same list are discarded as well.
            if (!urunler.TryGetValue(g.ProductId, out var urun)) return Result.Failure($"#{g.ProductId} — ürün bulunamadı.");
            // Ambalaj tanımı olan alan buradan yazılmaz (bir sonraki senkron ezerdi).
            if (g.CasesPerPallet is > 0 && kilit[g.ProductId].CasesPerPalletKilitli || g.UnitsPerCase is > 0 && kilit[g.ProductId].PackQuantityKilitli)
                return Result.Failure($"{urun.ProductCode} — ambalaj tanımı olan alan ürün kartının Ambalaj sekmesinden güncellenir.");
            // Only positive values are written. Null or zero leaves the field unchanged, and the
            // lock check above also ignores a field sent as null or zero. If a product appears
            // twice in the list, the later entry wins on the same tracked entity.
            if (g.CasesPerPallet is > 0) urun.CasesPerPallet = g.CasesPerPallet;
            if (g.UnitsPerCase is > 0) urun.PackQuantity = g.UnitsPerCase;
            urun.ModifiedBy = userId; urun.ModifiedDate = DateTime.Now;
            // The audit text records the values after this update and shows — for a field that is
            // still null.
            ctx.Denetle("MDM", "PackagingInfo", "Products", urun.Id,
                $"Paket bilgisi ({userName}): koli içi {urun.PackQuantity?.ToString() ?? "—"}, palet başına koli {urun.CasesPerPallet?.ToString() ?? "—"}", urun.ProductCode);
        }
        // One save covers the whole list, so either all listed products change or none of them
        // does.
        await ctx.SaveChangesAsync(ct);
        return Result.Success();
    }
}
