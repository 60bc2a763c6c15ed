namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// Gartevia/UBL fatura tipi kodlarını iç kodlara ve Türkçe etiketlere çevirir.
/// İADE dışındaki tüm tipler iç kodda ALIS olarak işlenir.
/// </summary>
public static class InvoiceTypeMapper
{
    /// <summary>
    /// Only IADE, trimmed and in any case, stays IADE. Null, blank and every other code, including
    /// sales types, become ALIS.
    /// </summary>
    public static string ToInternalCode(string? garteviaType)
        => string.Equals(garteviaType?.Trim(), "IADE", StringComparison.OrdinalIgnoreCase) ? "IADE" : "ALIS";

    /// <summary>Kaydedilmiş ham fatura tipini Türkçe etikete çevirir; bilinmeyen
    /// tipler olduğu gibi döner.</summary>
    public static string TurkishName(string? type) => type?.Trim().ToUpperInvariant() switch
    {
        "TEVKIFAT" => "Tevkifat (KDV tevkifatı)",
        "TEVKIFATIADE" => "Tevkifat İadesi",
        "ISTISNA" => "İstisna (KDV yok)",
        "OZELMATRAH" => "Özel Matrah",
        "IHRACKAYITLI" => "İhraç Kayıtlı",
        "IADE" => "İade",
        "IHRACAT" => "İhracat",
        "KOMISYONCU" => "Komisyoncu (Hal)",
        "SGK" => "SGK",
        "KONAKLAMAVERGISI" => "Konaklama Vergili",
        "SATIS" or "" or null => "Satış",
        _ => type!.Trim()
    };

    /// <summary>GIB belge profilinin Türkçe etiketi.</summary>
    public static string ScenarioName(string? profileId) => profileId?.Trim().ToUpperInvariant() switch
    {
        "TEMELFATURA" => "Temel",
        "TICARIFATURA" => "Ticari",
        "EARSIVFATURA" => "e-Arşiv",
        "IHRACAT" => "İhracat",
        "YOLCUBERABERI" => "Yolcu Beraberi",
        "KAMU" => "Kamu",
        "HKS" => "HKS (Hal)",
        "EARSIVRAPOR" => "e-Arşiv Rapor",
        _ => string.IsNullOrWhiteSpace(profileId) ? "" : profileId.Trim()
    };

    /// <summary>
    /// Keep this in step with AttentionNote, which returns text for exactly these five types. The
    /// comparison trims and ignores case.
    /// </summary>
    public static bool NeedsAttention(string? type)
        => type?.Trim().ToUpperInvariant() is "TEVKIFAT" or "TEVKIFATIADE" or "ISTISNA" or "OZELMATRAH" or "IHRACKAYITLI";

    /// <summary>Otomatik fişin neden kontrol edilmesi gerektiğinin Türkçe
    /// açıklaması; diğer tipler için boş döner.</summary>
    public static string AttentionNote(string? type) => type?.Trim().ToUpperInvariant() switch
    {
        "TEVKIFAT" => "KDV tevkifatlı fatura: tevkif edilen KDV 360 (sorumlu sıfatıyla ödenecek KDV) hesabına ayrılmalı. Otomatik fiş tüm KDV'yi 191'e yazar — muhasebeleştirmeden önce kontrol edin.",
        "TEVKIFATIADE" => "Tevkifat iade faturası: orijinal tevkifat kaydı (360/191) ters çevrilmeli. Otomatik fiş düz storno kurar — kontrol edin.",
        "ISTISNA" => "KDV istisnalı fatura: KDV indirim konusu yapılamaz (191 oluşmamalı). Kontrol edin.",
        "OZELMATRAH" => "Özel matrah faturası: KDV yalnız özel matrah üzerinden hesaplanır. Otomatik fiş düz matrah kullanır — kontrol edin.",
        "IHRACKAYITLI" => "İhraç kayıtlı fatura: KDV indirilemez (tecil-terkin mekanizması). Kontrol edin.",
        _ => ""
    };
}
