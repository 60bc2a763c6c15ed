namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Giriş KK kararı. Üründeki override (true/false) doluysa o karar verir;
/// null ise ürün tipi belirler: KK gerektirmeyen türler aşağıdaki listededir.
/// Güvenli varsayılan: boş tür → KK'lı.
/// </summary>
public static class IncomingQcRule
{
    private static readonly System.Collections.Generic.HashSet<string> KkGerektirmeyenTurler =
        new(System.StringComparer.OrdinalIgnoreCase) { "Ticari", "DigerIsletme" };

    public static bool RequiresQc(bool? urunOverride, string? productType)
    {
        // An explicit product flag wins over the type rule in both directions, so false skips QC
        // even for an unlisted type.
        if (urunOverride.HasValue) return urunOverride.Value;
        // A missing or blank type is treated as needing QC.
        if (string.IsNullOrWhiteSpace(productType)) return true;
        // Trim plus the case-insensitive set means " ticari " also skips QC.
        return !KkGerektirmeyenTurler.Contains(productType.Trim());
    }

    public static string Aciklama(bool? urunOverride, string? productType)
        => urunOverride.HasValue
            ? (urunOverride.Value ? "Üründe KK ZORUNLU işaretli" : "Üründe KK'sız işaretli")
            : (RequiresQc(null, productType)
                ? $"Tür kuralı: '{productType}' → KK'lı"
                : $"Tür kuralı: '{productType}' → KK'sız");
}
