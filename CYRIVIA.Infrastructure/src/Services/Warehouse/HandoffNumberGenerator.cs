using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>Üretimden depoya devir numarası üretici ('HO-' + 'YYYYMMDD-' + 4 basamak).</summary>
public static class HandoffNumberGenerator
{
    /// <summary>Seçili tarihin devir numarası ön eki — <c>HO-YYYYMMDD-</c>.</summary>
    public static string Prefix(DateTime date) => $"HO-{date:yyyyMMdd}-";

    /// <summary>Devir numarasını <c>HO-YYYYMMDD-NNNN</c> biçiminde oluşturur.</summary>
    public static string Bicimle(DateTime date, int seq) => $"{Prefix(date)}{seq:D4}";

    /// <summary>Seçili tarih (verilmezse bugün) için en büyük kullanılan devir sırası (0 = henüz yok).</summary>
    public static async Task<int> SonSiraAsync(CyriviaDbContext ctx, DateTime? date = null, CancellationToken cancellationToken = default)
    {
        // Without a date, the local clock's current day is used.
        var prefix = Prefix(date ?? DateTime.Today);
        // Ordinal descending order finds the highest sequence only because it is zero-padded to
        // four digits, e.g. HO-20240105-0012 sorts above HO-20240105-0009.
        var son = await ctx.Set<ProductionWarehouseHandoff>()
            .Where(h => h.HandoffNumber.StartsWith(prefix))
            .OrderByDescending(h => h.HandoffNumber)
            .Select(h => h.HandoffNumber)
            .FirstOrDefaultAsync(cancellationToken);
        var sira = 0;
        if (!string.IsNullOrEmpty(son))
        {
            // The split relies on the prefix holding exactly two hyphens, so parca[2] is the
            // sequence part.
            var parca = son.Split('-');
            // A third part that is not a number leaves the result at 0.
            if (parca.Length >= 3 && int.TryParse(parca[2], out var s)) sira = s;
        }
        return sira;
    }
}
