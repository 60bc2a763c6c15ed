using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Paketleme emri numarası: PKT-yyyyMMdd-NNNN, emir tarihine göre günlük artan sıra. Eş zamanlı
/// iki çağrı aynı numarayı alabilir; kaydeden taraf benzersizlik ihlalinde yeniden üretir.
/// </summary>
public static class PackagingOrderNumberGenerator
{
    public static async Task<string> NextAsync(CyriviaDbContext ctx, DateTime? orderDate, CancellationToken ct = default)
    {
        var onek = $"PKT-{(orderDate ?? DateTime.Now):yyyyMMdd}-";
        var sonNumaralar = await ctx.PackagingOrders.AsNoTracking()
            .Where(o => o.OrderNumber.StartsWith(onek))
            .Select(o => o.OrderNumber)
            .ToListAsync(ct);
        var son = sonNumaralar
            .Select(n => int.TryParse(n.Substring(onek.Length), out var s) ? s : 0)
            .DefaultIfEmpty(0)
            .Max();
        return $"{onek}{son + 1:D4}";
    }
}
