/*
 * Checks whether a warehouse has an in-progress stock count in movement-block freeze mode, and
 * formats the Turkish message naming that count; the count number returned by the check is the
 * input the message builder expects.
 */
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Depoda Status==InProgress ve FreezeMode.MovementBlock olan bir sayım varsa stok
/// hareketlerini bloklar.
/// </summary>
public static class StockCountFreezeGuard
{
    /// <returns>Blokluyorsa sayım numarası; yoksa null.</returns>
    public static async Task<string?> GetActiveMovementBlockAsync(
        CyriviaDbContext context, int warehouseId,
        CancellationToken cancellationToken = default)
    {
        // When several counts match, ordering by Id returns the lowest one so the message stays
        // the same; null means nothing blocks.
        return await context.StockCounts.AsNoTracking()
            .Where(sc => sc.WarehouseId == warehouseId
                      && sc.Status == StockCountStatus.InProgress
                      && sc.FreezeMode == StockCountFreezeMode.MovementBlock)
            .OrderBy(sc => sc.Id)   // deterministik hata mesajı
            .Select(sc => sc.CountNumber)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public static string BuildBlockMessage(string countNumber)
        => $"Bu depoda '{countNumber}' sayımı sürüyor (hareket bloğu). Stok hareketi için sayımın tamamlanmasını/iptalini bekleyin.";
}
