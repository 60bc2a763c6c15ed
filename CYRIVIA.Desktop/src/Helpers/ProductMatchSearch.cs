using CYRIVIA.Domain.Helpers;
using CYRIVIA.Desktop.ViewModels.Integration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Urun eslestirme aramasi: aktif urunleri arama metnine gore
/// (<see cref="TurkishText.Katla"/> ile normalize ederek) daraltir, satici adi/kodu ve
/// GTIN'e gore skorlar ve en iyi sonuclari dondurur.
/// </summary>
public static class ProductMatchSearch
{
    /// <summary>
    /// Loads every active, non-deleted product into memory and filters and scores there, so cost
    /// grows with the whole catalogue.
    /// </summary>
    public static async Task<List<ProductSearchItem>> AraAsync(CyriviaDbContext context, string? aramaMetni,
        string? saticiKodu, string? saticiAdi, int topN = 10, CancellationToken ct = default)
    {
        var urunler = await context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
            .Where(p => p.IsActive && !p.IsDeleted)
            .Select(p => new ProductSearchItem
            {
                Id = p.Id,
                ProductCode = p.ProductCode,
                ProductName = p.ProductName,
                GTIN = p.GTIN,
                BaseUnitId = p.BaseUnitId,
                ListPrice = p.ListPrice ?? p.StandardCost,
                MasterProductName = p.MasterProduct != null ? p.MasterProduct.ProductName : null
            })
            .AsNoTracking()
            .ToListAsync(ct);

        // Scores are written onto items of this pool, which are new objects each call.
        IEnumerable<ProductSearchItem> havuz = urunler;

        // Arama metni varsa havuz daraltilir; hic eslesme yoksa tum urunler skorlanir.
        var katliArama = TurkishText.Katla(aramaMetni?.Trim());
        // The whole folded text is tried first as a substring; otherwise every word must appear
        // somewhere in code, name or GTIN.
        if (katliArama.Length > 0)
        {
            var kelimeler = TurkishText.Kelimeler(aramaMetni);
            var salt = havuz.Where(u =>
            {
                var hedef = TurkishText.Katla(u.ProductCode) + " " + TurkishText.Katla(u.ProductName) + " " + u.GTIN;
                if (hedef.Contains(katliArama)) return true;
                return kelimeler.Count > 0 && kelimeler.All(hedef.Contains);
            }).ToList();
            // If nothing matches, the unfiltered list is kept, so a search never returns an empty
            // result while products exist.
            if (salt.Count > 0) havuz = salt;
        }

        var katliKod = TurkishText.Katla(saticiKodu?.Trim());
        var referansAdi = saticiAdi?.Trim() ?? string.Empty;
        // Without a supplier name the search text itself is the similarity reference.
        if (string.IsNullOrEmpty(referansAdi)) referansAdi = aramaMetni?.Trim() ?? string.Empty;

        foreach (var u in havuz)
        {
            // Temel skor: referans ad ile urun adinin benzerligi.
            var skorReferansi = referansAdi;
            // Similarity drives the base score; with no reference text every product starts at 0.
            var skor = skorReferansi.Length > 0
                ? TurkishText.Benzerlik(skorReferansi, u.ProductName)
                : 0d;

            // Satici kodu ile urun kodu birbirini iceriyorsa skor artirilir.
            if (katliKod.Length >= 3)
            {
                var urunKodu = TurkishText.Katla(u.ProductCode);
                // Codes shorter than three characters are ignored so short fragments do not boost
                // many products; e.g. 0.80 becomes 0.95, and 0.90 is capped at 1.
                if (urunKodu.Length >= 3 && (katliKod.Contains(urunKodu) || urunKodu.Contains(katliKod)))
                    skor = Math.Min(1d, skor + 0.15);
            }

            // GTIN tam eslesmesi: kesin eslesme
            if (!string.IsNullOrEmpty(u.GTIN) &&
                (u.GTIN == aramaMetni?.Trim() || u.GTIN == saticiKodu?.Trim()))
            {
                // An exact GTIN match against the search text or supplier code overrides all other
                // scoring and skips the variant penalty.
                skor = 1d;
            }
            else
            {
                skor *= VaryantCarpani(u.ProductName, skorReferansi, aramaMetni);
            }

            u.Score = skor;
        }

        // Ties on score are ordered by product code so the result order is stable.
        return havuz.OrderByDescending(u => u.Score).ThenBy(u => u.ProductCode).Take(topN).ToList();
    }

    // Urun adi bir varyant on ekiyle basliyor ama referans metin bu eki icermiyorsa skor dusurulur.
    private static double VaryantCarpani(string urunAdi, string skorReferansi, string? aramaMetni)
    {
        var ad = TurkishText.Katla(urunAdi);
        // Each prefix carries its trailing space, so only a whole leading word matches; the space
        // is trimmed before checking the reference.
        if (ad.Length == 0) return 1d;
        var onEk = new[] { "opp ", "koli ", "baskili " }
            .FirstOrDefault(o => ad.StartsWith(o, StringComparison.Ordinal));
        if (onEk is null) return 1d;
        var referans = TurkishText.Katla(skorReferansi + " " + aramaMetni);
        // A missing prefix word cuts the score to 72 percent, e.g. 0.90 becomes 0.648.
        return referans.Contains(onEk.TrimEnd(), StringComparison.Ordinal) ? 1d : 0.72;
    }

    /// <summary>
    /// Acilis dolgusu: verilen adaylar topN'e ulasmiyorsa, arama metni olmadan
    /// <see cref="AraAsync"/> sonuclariyla (tekrar etmeyen Id'lerle) tamamlanir.
    /// </summary>
    public static async Task<List<ProductSearchItem>> AcilisDolgusuAsync(
        CyriviaDbContext context, IEnumerable<ProductSearchItem> adaylar,
        string? saticiKodu, string? saticiAdi, int topN = 10, CancellationToken ct = default)
    {
        var sonuc = new List<ProductSearchItem>(adaylar ?? Enumerable.Empty<ProductSearchItem>());
        // Supplied candidates keep their order and take precedence; scored results only fill the
        // remaining slots.
        if (sonuc.Count >= topN) return sonuc.Take(topN).ToList();
        var doldurma = await AraAsync(context, null, saticiKodu, saticiAdi, topN, ct);
        // Ids already present are skipped so the fill never adds duplicates.
        var onArama = new HashSet<int>(sonuc.Select(x => x.Id));
        foreach (var u in doldurma)
        {
            if (sonuc.Count >= topN) break;
            if (onArama.Add(u.Id)) sonuc.Add(u);
        }
        return sonuc;
    }
}
