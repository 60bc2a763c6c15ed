/*
 * Ranks the ids of active warehouses into a priority list, with main warehouses first, then the
 * source warehouse, then the rest.
 */
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

public partial class PackagingStockService : IPackagingStockService
{
    private static async Task<List<int>> GetWarehousePriorityAsync(int sourceWarehouseId, CyriviaDbContext ctx, CancellationToken ct)
    {
        var warehouses = await ctx.Warehouses.AsNoTracking()
            .Where(w => w.IsActive)
            .Select(w => new { w.Id, w.IsMainWarehouse })
            .ToListAsync(ct);

        // Descending order on a bool puts true first, and ties fall back to ascending id, so main
        // 5, source 3 and others 7 and 1 give [5, 3, 1, 7]; an inactive source warehouse is left
        // out entirely.
        return warehouses
            .OrderByDescending(w => w.IsMainWarehouse)
            .ThenByDescending(w => w.Id == sourceWarehouseId)
            .ThenBy(w => w.Id)
            .Select(w => w.Id)
            .ToList();
    }
}
