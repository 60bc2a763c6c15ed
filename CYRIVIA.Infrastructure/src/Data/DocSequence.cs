namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Belge numarası: önek + yıl + beş haneli sıra (ör. TAL202600001). Sayaç önek ve yıl başına
/// NumberSequences tablosunda tutulur ve çağıranın bağlamında kaydedilir.
/// </summary>
public static class DocSequence
{
    public static async Task<string> NextAsync(CyriviaDbContext context, string prefix, DateTime? date = null, CancellationToken ct = default)
    {
        var yil = (date ?? DateTime.Now).Year;
        var sira = await CyriviaDbContext.NextSequenceBaseAsync(context, $"{prefix}{yil}", ct);
        return $"{prefix}{yil}{sira:D5}";
    }
}
