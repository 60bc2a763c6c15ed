/*
 * Returns a route's starting point. The coordinates are always the factory point from
 * RouteOptimizationService, and only the label comes from the warehouse record, with "ANA DEPO"
 * used when no name is found.
 */
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services;

/// <summary>
/// Sevk listesinin çıkış deposunun konumu. Depo kayıtlarında koordinat tutulmadığından rota
/// ana depo (fabrika) noktasından başlar; ad, listenin deposundan alınır.
/// </summary>
public class DepotLocationService : IDepotLocationService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public DepotLocationService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<DepotLocation> GetAsync(int? warehouseId, CancellationToken ct = default)
    {
        string? ad = null;
        // A null, zero or negative id skips the database entirely; a missing row or a blank name
        // also ends in the fallback label.
        if (warehouseId is > 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            ad = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>().AsNoTracking()
                .Where(w => w.Id == warehouseId.Value)
                .Select(w => w.WarehouseName)
                .FirstOrDefaultAsync(ct);
        }
        return new DepotLocation(RouteOptimizationService.FactoryLatitude, RouteOptimizationService.FactoryLongitude,
            string.IsNullOrWhiteSpace(ad) ? "ANA DEPO" : ad);
    }
}
