/*
 * Picks the warehouse for production output. It uses the line's own warehouse when the line is not
 * deleted and that warehouse is active and not deleted. Otherwise it takes the first active,
 * non-deleted production-intermediate warehouse, with virtual ones first and ties broken by code.
 * It returns null when neither exists.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Helpers;

public static class ProductionWarehouseResolver
{
    public static async Task<int?> ResolveTargetAsync(
        CyriviaDbContext ctx, int? productionLineId, CancellationToken ct = default)
    {
        // 1) Line'a atanmış depo varsa (ve aktif + silinmemişse) onu kullan
        if (productionLineId is > 0)
        {
            // The cast to int? makes a missing or filtered-out line yield null instead of 0, which
            // lets the fallback run.
            var lineWhId = await ctx.ProductionLines
                .AsNoTracking()
                .Where(l => l.Id == productionLineId.Value
                            && !l.IsDeleted
                            && l.Warehouse.IsActive
                            && !l.Warehouse.IsDeleted)
                .Select(l => (int?)l.WarehouseId)
                .FirstOrDefaultAsync(ct);
            // The fallback is also reached when productionLineId is null, zero or negative.
            if (lineWhId.HasValue) return lineWhId;
        }

        // 2) Fallback: Aktif + silinmemiş ara depo, sanal olan önce (yoksa null)
        return await ctx.Warehouses
            .AsNoTracking()
            .Where(CYRIVIA.Domain.Helpers.WarehouseFilters.ActiveProductionIntermediate())
            .Where(w => !w.IsDeleted)
            .OrderByDescending(w => w.IsVirtual)     // sanal depolar önce
            .ThenBy(w => w.WarehouseCode)
            .Select(w => (int?)w.Id)
            .FirstOrDefaultAsync(ct);
    }
}
