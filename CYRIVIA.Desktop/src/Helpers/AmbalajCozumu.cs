using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.MDM;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>Where a line's package (case) definition came from.</summary>
public enum AmbalajKaynagi
{
    /// <summary>No product on the line yet.</summary>
    UrunYok,
    /// <summary>The product has no package definition.</summary>
    TanimYok,
    /// <summary>The line names one of the product's definitions.</summary>
    Secili,
    /// <summary>The product has several definitions and the line names none of them.</summary>
    Belirsiz,
}

/// <summary>The package a line resolves to, and the units of product in one case.</summary>
public readonly record struct AmbalajSonuc(PackageDefinitionDto? Tanim, int KoliIci);

/// <summary>
/// Package (case) choice of the document lines: the product's active package definitions, which
/// one a line uses, and how many units one case holds.
/// </summary>
public static class AmbalajCozumu
{
    /// <summary>
    /// The definition of a line: the one it names; else the one holding <paramref name="koliIci"/>
    /// units; else the product's default, or its only definition. Units per case come from that
    /// definition, else from the product's pack quantity, else 0 (nothing resolved).
    /// </summary>
    public static AmbalajSonuc Coz(IReadOnlyList<PackageDefinitionDto>? secenekler, int? paketTanimId, int? koliIci, int? urunKoliIci)
    {
        secenekler ??= Array.Empty<PackageDefinitionDto>();
        var tanim = (paketTanimId.HasValue ? secenekler.FirstOrDefault(s => s.Id == paketTanimId.Value) : null)
                    ?? (koliIci is > 0 ? secenekler.FirstOrDefault(s => s.UnitsPerPackage == koliIci.Value) : null)
                    ?? secenekler.FirstOrDefault(s => s.IsDefault)
                    ?? (secenekler.Count == 1 ? secenekler[0] : null);
        if (tanim != null && tanim.UnitsPerPackage > 0)
            return new AmbalajSonuc(tanim, (int)Math.Round(tanim.UnitsPerPackage));
        return new AmbalajSonuc(tanim, urunKoliIci is > 0 ? urunKoliIci.Value : 0);
    }

    /// <summary>The definitions by product, the default first, then by size.</summary>
    public static Dictionary<int, List<PackageDefinitionDto>> KoliSozluguKur(IEnumerable<PackageDefinitionDto>? tanimlar)
        => (tanimlar ?? Enumerable.Empty<PackageDefinitionDto>())
            .GroupBy(t => t.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(t => t.IsDefault).ThenBy(t => t.UnitsPerPackage).ThenBy(t => t.Id).ToList());

    /// <summary>
    /// Adds to <paramref name="sozluk"/> the definitions of the products it does not hold yet. A
    /// product without definitions gets an empty list; when reading fails the missing products get
    /// empty lists too, so the lines fall back to the product's pack quantity.
    /// </summary>
    public static async Task TanimlariYukleAsync(IPackageDefinitionProvider saglayici,
        Dictionary<int, List<PackageDefinitionDto>> sozluk, IEnumerable<int> urunIdleri, string belgeTuru,
        CancellationToken ct = default)
    {
        var eksik = urunIdleri.Where(id => id > 0 && !sozluk.ContainsKey(id)).Distinct().ToList();
        if (eksik.Count == 0) return;
        try
        {
            var yeni = KoliSozluguKur(await saglayici.GetActiveDefinitionsAsync(eksik, ct));
            foreach (var id in eksik)
                sozluk[id] = yeni.TryGetValue(id, out var liste) ? liste : new List<PackageDefinitionDto>();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Ambalaj-{belgeTuru}] tanımlar okunamadı: {ex.Message}");
            foreach (var id in eksik) sozluk[id] = new List<PackageDefinitionDto>();
        }
    }

    /// <summary>The state of a line's package column.</summary>
    public static AmbalajKaynagi KaynakBelirle(bool urunVar, PackageDefinitionDto? secilen, int secenekSayisi, int satir)
    {
        if (!urunVar) return AmbalajKaynagi.UrunYok;
        if (secilen != null) return AmbalajKaynagi.Secili;
        return secenekSayisi == 0 ? AmbalajKaynagi.TanimYok : AmbalajKaynagi.Belirsiz;
    }

    /// <summary>The text of the package column.</summary>
    public static string Etiket(AmbalajKaynagi kaynak, PackageDefinitionDto? secilen) => kaynak switch
    {
        AmbalajKaynagi.Secili => secilen!.PackageName,
        AmbalajKaynagi.Belirsiz => "Seçiniz",
        _ => "—",
    };

    /// <summary>The warning badge shows when a line with a quantity has no case chosen among several.</summary>
    public static bool RozetGorunur(AmbalajKaynagi kaynak, decimal miktar)
        => kaynak == AmbalajKaynagi.Belirsiz && miktar > 0;

    /// <summary>The tooltip of the package column.</summary>
    public static string Aciklama(AmbalajKaynagi kaynak, PackageDefinitionDto? secilen, int satir) => kaynak switch
    {
        AmbalajKaynagi.Secili => $"Satır {satir + 1}: {secilen!.PackageName} ({secilen.UnitsPerPackage:0.##} birim/koli)",
        AmbalajKaynagi.Belirsiz => $"Satır {satir + 1}: ürünün birden çok ambalaj tanımı var; koli tipi seçilmedi.",
        AmbalajKaynagi.TanimYok => $"Satır {satir + 1}: ürünün ambalaj tanımı yok; ürün kartındaki koli içi adedi kullanılır.",
        _ => string.Empty,
    };
}
