/*
 * Works out how many base units one scan stands for, from the scanned code and the catalog.
 * CozAsync first looks up an active, non-deleted barcode row for the product. If that row exists,
 * its result is final. Only when no row exists, and the code equals the case GTIN, does it ask
 * VarsayilanKoliIciAsync for a case quantity. Each path returns the neutral result (1, false, "")
 * unless the multiplier is above 1.
 */
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Okutulan kod (barkod) + case GTIN'ine göre AMBALAJ/KOLİ çarpanını KATALOGDAN çözer.
///
///   1) Okutulan kod (barcode) üzerinden ProductBarcode çözülür → bağlı paket tanımının
///      TotalBaseQuantity'si, yoksa BaseQuantity, yoksa Quantity ÇARPAN olur.
///   2) Okutulan kod ürünün case GTIN'i ise ürünün aktif "koli" tanımından
///      (ProductPackageDefinition.TotalBaseQuantity), koli dönüşümünden veya
///      ürünün PackQuantity'sinden çözülür.
///   3) Hiçbiri yoksa 1.
/// </summary>
public static class AmbalajFaktoruCozucu
{
    /// <summary>
    /// Carpan is the multiplier. AmbalajOkutuldu is true only when Carpan is above 1. Kaynak holds
    /// the definition name, "ambalaj" or "koli", and is empty otherwise.
    /// </summary>
    public readonly record struct Sonuc(decimal Carpan, bool AmbalajOkutuldu, string Kaynak);

    /// <param name="okutulanKod">okutulan barkod/GTIN</param>
    /// <param name="caseGtin">ürünün CATALOG case GtinNo'su — okutulan kod bununla
    /// eşleşiyorsa koli tanım katsayısına düşülür</param>
    public static async Task<Sonuc> CozAsync(
        CyriviaDbContext ctx,
        int productId,
        string? okutulanKod,
        string? caseGtin,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace code cannot match any barcode, so it returns the neutral
        // result.
        if (string.IsNullOrWhiteSpace(okutulanKod))
            return new Sonuc(1m, false, "");

        // Only the scanned code is trimmed. The case GTIN is compared as given, ordinal and
        // case-sensitive.
        var kod = okutulanKod.Trim();
        // Both definition lookups are subqueries inside the projection, so a single query fetches
        // the barcode and its definition values.
        var barkodTanim = await ctx.ProductBarcodes.AsNoTracking()
            .Where(b => b.ProductId == productId && b.Barcode == kod && b.IsActive && !b.IsDeleted)
            .Select(b => new
            {
                b.BaseQuantity,
                b.Quantity,
                b.PackageDefinitionId,
                TanimAdi = b.PackageDefinitionId != null
                    ? ctx.ProductPackageDefinitions
                        .Where(d => d.Id == b.PackageDefinitionId)
                        .Select(d => d.PackageName)
                        .FirstOrDefault()
                    : null,
                TanimTaban = b.PackageDefinitionId != null
                    ? ctx.ProductPackageDefinitions
                        .Where(d => d.Id == b.PackageDefinitionId)
                        .Select(d => (decimal?)d.TotalBaseQuantity)
                        .FirstOrDefault()
                    : null,
            })
            .FirstOrDefaultAsync(ct);

        // A matched barcode ends the search even if its multiplier is 1, so the case-GTIN path is
        // never tried for it.
        if (barkodTanim != null)
        {
            // Non-positive or null values fall through. For example, TanimTaban 0, BaseQuantity
            // null and Quantity 12 give 12.
            var barkodCarpan = barkodTanim.TanimTaban is > 0
                ? barkodTanim.TanimTaban.Value
                : barkodTanim.BaseQuantity is > 0
                    ? barkodTanim.BaseQuantity.Value
                    : barkodTanim.Quantity > 0 ? barkodTanim.Quantity : 1m;

            // A multiplier of exactly 1 means a single-unit barcode, so it is reported as not a
            // package scan.
            if (barkodCarpan > 1)
                return new Sonuc(barkodCarpan, true,
                    string.IsNullOrWhiteSpace(barkodTanim.TanimAdi) ? "ambalaj" : barkodTanim.TanimAdi!);

            return new Sonuc(1m, false, "");
        }

        // Case GTIN: koli/karton ambalaj tanımı.
        if (!string.IsNullOrWhiteSpace(caseGtin) && caseGtin.Equals(kod, StringComparison.Ordinal))
        {
            // Reached only when no barcode row matched the code.
            var varsayilan = await VarsayilanKoliIciAsync(ctx, productId, ct);
            // A result of 1 from every fallback leaves the neutral result below.
            if (varsayilan > 1)
                return new Sonuc(varsayilan, true, "koli");
        }

        return new Sonuc(1m, false, "");
    }

    /// <summary>
    /// Returns the case content in base units, trying three sources in turn, and returns 1 when
    /// none gives a positive value.
    /// </summary>
    private static async Task<decimal> VarsayilanKoliIciAsync(CyriviaDbContext ctx, int productId, CancellationToken ct)
    {
        // Sorting IsDefault descending puts true first. Ties go to the lowest Id.
        var baseMiktari = await ctx.ProductPackageDefinitions.AsNoTracking()
            .Where(d => d.ProductId == productId && d.IsActive && !d.IsDeleted
                        && ctx.Units
                            .Where(u => u.Id == d.PackageTypeUnitId)
                            .Select(u => u.UnitCode)
                            .FirstOrDefault() == "KOL")
            .OrderByDescending(d => d.IsDefault)
            .ThenBy(d => d.Id)
            .Select(d => (decimal?)d.TotalBaseQuantity)
            .FirstOrDefaultAsync(ct);

        // A missing or non-positive definition quantity moves on to unit conversions.
        if (baseMiktari is > 0)
            return baseMiktari.Value;

        // Only conversions from KOL to AD or PKT count. AD targets sort first, then the lowest Id.
        // Unlike definitions, this query has no IsActive filter.
        var dönüşüm = await ctx.ProductUnitConversions.AsNoTracking()
            .Where(c => c.ProductId == productId && !c.IsDeleted
                        && ctx.Units
                            .Where(u => u.Id == c.FromUnitId)
                            .Select(u => u.UnitCode)
                            .FirstOrDefault() == "KOL"
                        && (ctx.Units
                                .Where(u => u.Id == c.ToUnitId)
                                .Select(u => u.UnitCode)
                                .FirstOrDefault() == "AD"
                            || ctx.Units
                                .Where(u => u.Id == c.ToUnitId)
                                .Select(u => u.UnitCode)
                                .FirstOrDefault() == "PKT"))
            .OrderBy(c => ctx.Units
                .Where(u => u.Id == c.ToUnitId)
                .Select(u => u.UnitCode)
                .FirstOrDefault() == "AD" ? 0 : 1)
            .ThenBy(c => c.Id)
            .Select(c => (decimal?)c.ConversionFactor)
            .FirstOrDefaultAsync(ct);

        if (dönüşüm is > 0)
            return dönüşüm.Value;

        // An unknown product id yields null here.
        var packQty = await ctx.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => p.PackQuantity)
            .FirstOrDefaultAsync(ct);

        // A null or non-positive PackQuantity gives 1.
        return packQty is > 0 ? packQty.Value : 1m;
    }

}
