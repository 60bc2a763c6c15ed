/*
 * Maps product ids to a "CODE NAME" label read from the product table without change tracking,
 * querying only the requested ids.
 */
using System.Data;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService : IReturnReceiptService
{
    /// <summary>
    /// Ürünler için "CODE NAME" etiketi (Product tablosundan).
    /// </summary>
    private static async Task<Dictionary<int, string>> GetProductLabelsAsync(
        List<int> productIds, CyriviaDbContext ctx, CancellationToken ct)
    {
        // Null or empty input returns an empty map without touching the database.
        if (productIds == null || productIds.Count == 0)
            return new Dictionary<int, string>();
        var idSnapshot = productIds;
        var rows = await ctx.Set<CYRIVIA.Domain.Entities.MDM.Product>()
            .AsNoTracking()
            .Where(p => idSnapshot.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName })
            .ToListAsync(ct);
        // Ids with no matching product are absent from the map; Trim drops the stray space, so
        // code "A1" with a null name yields "A1".
        return rows.ToDictionary(
            p => p.Id,
            p => $"{p.ProductCode} {p.ProductName}".Trim());
    }
}
