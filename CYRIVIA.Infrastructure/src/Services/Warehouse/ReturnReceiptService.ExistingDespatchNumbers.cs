/*
 * Collects despatch identifiers from return receipts in a date range, and updates a warehouse
 * location after return lots are placed there. The lookup reads non-deleted, non-cancelled
 * receipts and merges their e-despatch UUIDs and despatch numbers into one set. The static helper
 * works on the caller's context. It resets the location's occupancy flag from stored lots, then
 * writes one movement log per lot with stock.
 */
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService : IReturnReceiptService
{
    public async Task<HashSet<string>> GetMevcutEIrsaliyeNumaralarıAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var from = fromDate.Date;
        // Extends the upper bound to the last tick of toDate's day, so the inclusive range covers
        // whole days whatever times are passed.
        var to = toDate.Date.AddDays(1).AddTicks(-1);

        // UUIDs and numbers share one case-insensitive set, so a caller can test either kind
        // against it.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            var receipts = await ctx.Set<ReturnReceipt>()
                .AsNoTracking()
                .Where(x => !x.IsDeleted
                    && x.Status != "CANCELLED"
                    && ((x.ReceiptDate >= from && x.ReceiptDate <= to)
                     || (x.DespatchDate != null && x.DespatchDate >= from && x.DespatchDate <= to)))
                .Select(x => new { x.EDespatchUUID, x.DespatchNumber })
                .ToListAsync(ct);

            foreach (var r in receipts)
            {
                if (!string.IsNullOrWhiteSpace(r.EDespatchUUID))
                    set.Add(r.EDespatchUUID.Trim());

                if (!string.IsNullOrWhiteSpace(r.DespatchNumber))
                    set.Add(r.DespatchNumber.Trim());
            }
        }
        catch
        {
        }

        return set;
    }
    private static async Task ApplyLocationFulnessAsync(
    CyriviaDbContext ctx,
    int? locationId,
    List<InventoryLot> lotlar,
    int userId,
            CancellationToken ct)
    {
        if (locationId == null || lotlar.Count == 0) return;

        var loc = await ctx.Set<CYRIVIA.Domain.Entities.MDM.WarehouseLocation>()
            .FirstOrDefaultAsync(l => l.Id == locationId.Value, ct);

        if (loc != null)
        {
            var locId = locationId.Value;
            // This query reads stored rows only, so lots added to the context but not yet saved
            // are not counted.
            var doluDb = await ctx.Set<InventoryLot>()
                .AnyAsync(il => il.LocationId == locId
                             && il.IsActive == true
                             && il.Quantity > 0, ct);

            loc.IsOccupied = doluDb;
        }

        var userIds = new[] { userId };
        var kullaniciMap = await KullaniciAdlariAsync(ctx, userIds, ct);
        // A user missing from the map gives the default value as performer.
        var performedBy = kullaniciMap.GetValueOrDefault(userId);

        // Lots with zero or negative quantity get no log; every logged move has no source
        // location.
        foreach (var l in lotlar.Where(x => x.Quantity > 0))
        {
            await LocationTransferService.TryYazHareketGunluguAsync(
                ctx: ctx,
                lotId: l.Id,
                productId: l.ProductId,
                fromLocationId: null,
                toLocationId: locationId.Value,
                quantity: l.Quantity,
                performedBy: performedBy,
                movementType: "RETURNRECEIPT",
                ct: ct);
        }
    }
}
