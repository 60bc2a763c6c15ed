using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Fiziksel alan (bölge) -> varsayılan raf (lokasyon) çözümleyici.
/// Çözümleme: depodaki aktif ve silinmemiş raflar, Zone büyük/küçük harf duyarsız eşleşir.
/// Kat verilmişse önce o kattaki raflar arasından lokasyon koduna göre ilk raf seçilir;
/// kesin eşleşme yoksa bölgedeki ilk raf (en küçük lokasyon kodu) seçilir.
/// </summary>
public class WarehouseZoneResolver : IWarehouseZoneResolver
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public WarehouseZoneResolver(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<int?> ResolveDefaultLocationIdAsync(
        int warehouseId, string? zone, int? floor = null, CancellationToken ct = default)
    {
        // Context is created per call and disposed on return; the static overload exists for
        // callers that already hold a context.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await ResolveAsync(context, warehouseId, zone, floor, ct);
    }

    /// <summary>
    /// Mevcut bir DbContext üzerinden çözümleme.
    /// </summary>
    public static async Task<int?> ResolveAsync(
        CyriviaDbContext context, int warehouseId, string? zone, int? floor = null,
        CancellationToken ct = default)
    {
        // Non-positive warehouse id or blank zone yields null without opening a query, so callers
        // get "no default" rather than an exception.
        if (warehouseId <= 0 || string.IsNullOrWhiteSpace(zone))
            return null;

        var whId = warehouseId;
        // Zone is trimmed and uppercased invariantly here, while the stored value is uppercased in
        // the query; the stored side is not trimmed, so a stored zone with spaces never matches.
        var z = zone.Trim().ToUpperInvariant();

        // Shared base query is only composed here and runs at most twice: once filtered by floor,
        // once without.
        var taban = context.WarehouseLocations.AsNoTracking()
            .Where(l => l.WarehouseId == whId && l.IsActive && !l.IsDeleted
                        && l.Zone != null && l.Zone.ToUpper() == z);

        if (floor.HasValue)
        {
            var kat = floor.Value;
            // Ordering by LocationCode makes the pick deterministic; two shelves on floor 2 coded
            // "A-02" and "A-01" give the id of "A-01".
            var katliEslesen = await taban
                .Where(l => l.Floor == kat)
                .OrderBy(l => l.LocationCode)
                .Select(l => (int?)l.Id)
                .FirstOrDefaultAsync(ct);
            // No active shelf on the requested floor falls through to the zone-wide pick instead
            // of returning null.
            if (katliEslesen.HasValue)
                return katliEslesen;
        }

        // Casting Id to int? lets FirstOrDefault return null when the zone has no shelves, rather
        // than 0.
        return await taban
            .OrderBy(l => l.LocationCode)
            .Select(l => (int?)l.Id)
            .FirstOrDefaultAsync(ct);
    }
}
