using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// WarehouseLocation icin ortak sorgu helper'lari.
///
/// `AsNoTracking()` global filtreyi DEVRE DISI BIRAKMAZ — sadece tracking'i
/// kapatir. Bu, raporlama/listeleme senaryosu icin dogru olan davranis:
/// SoftDelete edilmis location'lar bilerek dusurulur (kullaniciya gosterilmez).
/// </summary>
public static class WarehouseLocationQueries
{
    /// <summary>
    /// Belirli bir depodaki AKTIF lokasyonlari LocationCode'a gore siralanmis
    /// sorgu olarak getirir.
    ///
    /// `IsActive = true` + `!IsDeleted` kombinasyonu: (a) UI dropdown'larinda
    /// pasif lokasyonlar gosterilmez, (b) silinmis lokasyonlar dusurulur.
    /// </summary>
    public static IQueryable<WarehouseLocation> ActiveLocationsQuery(
        CyriviaDbContext context,
        int warehouseId)
    {
        // Returns an unexecuted query, so callers can add filters or paging before it reaches the
        // database.
        return context.WarehouseLocations
            .AsNoTracking()
            .Where(l => l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted)
            .OrderBy(l => l.LocationCode);
    }

    /// <summary>
    /// Convenience: ActiveLocationsQuery'i ToListAsync ile return eder.
    ///
    /// `korunacakLocationId` verilirse: o location listede yoksa (pasif)
    /// eklenir + LocationCode'a gore tekrar siralanir. Edit form akisinda
    /// secili ama pasif bir location dropdown'da kalmalidir, yoksa operator
    /// "edit" yapinca secim kaybolmus gibi gorunur.
    /// </summary>
    /// <param name="korunacakLocationId">
    /// (Opsiyonel) Pasif olsa bile bu ID'li location listeye DAHIL edilir.
    /// </param>
    public static async Task<List<WarehouseLocation>> GetActiveLocationsAsync(
        CyriviaDbContext context,
        int warehouseId,
        int? korunacakLocationId = null,
        CancellationToken ct = default)
    {
        var liste = await ActiveLocationsQuery(context, warehouseId)
            .ToListAsync(ct);

        // Null, zero or negative IDs skip the extra lookup. If the ID is already in the active
        // list, it is not fetched again, so it never appears twice. An empty list always triggers
        // the lookup.
        if (korunacakLocationId is > 0 && liste.All(l => l.Id != korunacakLocationId.Value))
        {
            // Pasif ama secili location'i ekle — LocationCode ordinal,
            // buyuk/kucuk harf duyarsiz karsilastiriliyor.
            var koruyan = await context.WarehouseLocations
                .AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == korunacakLocationId.Value && l.WarehouseId == warehouseId, ct);

            // An ID that does not exist, or that belongs to another warehouse, leaves the list
            // unchanged without an error.
            if (koruyan != null)
            {
                liste.Add(koruyan);
                // Only this path re-sorts in memory with ordinal, case-insensitive comparison. The
                // order can therefore differ from the database ordering the first query returned.
                liste = liste.OrderBy(l => l.LocationCode, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // Holds at most one row beyond the active set.
        return liste;
    }
}
