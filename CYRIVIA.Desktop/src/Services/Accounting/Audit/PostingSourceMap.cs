/*
 * Maps a voucher's SourceModule text to three things: a readable name, the kind of record its
 * SourceDocumentId points at, and whether the voucher takes part in the OksuzTaramasi scan.
 * Lookups trim the input and ignore case. A module missing from the table gives null from Bul and
 * is left out of the scan. For its name it falls back to the raw text, or to "Manuel" when the
 * input is null.
 */
namespace CYRIVIA.Desktop.Services.Accounting.Audit;

/// <summary>Fişin SourceDocumentId alanının hangi kaydı gösterdiği.</summary>
public enum KaynakBelgeKimligi
{
    /// <summary>Modülün kendi belge tablosundaki id (fatura, irsaliye, gider fişi...).</summary>
    BelgeId,
    /// <summary>Cari hareket id'si (tahsilat/tediye ve kur farkı fişleri).</summary>
    CariHareketId,
    /// <summary>Muhasebe dönemi id'si (KDV mahsup, kur değerleme, kapanış fişleri).</summary>
    DonemId,
}

/// <summary>
/// OksuzTaramasi defaults to true, so only entries that pass false explicitly are left out of the
/// scan.
/// </summary>
public sealed record PostingSourceInfo(string Ad, KaynakBelgeKimligi Kimlik, bool OksuzTaramasi = true);

/// <summary>
/// Fişlerin SourceModule değerlerinden kaynak belgeye giden harita: okunur ad ve
/// SourceDocumentId'nin hangi tabloyu gösterdiği. İptal (ters) fişleri ve aktarım fişleri
/// öksüz taramasına girmez.
/// </summary>
public static class PostingSourceMap
{
    /// <summary>
    /// OrdinalIgnoreCase makes "satış-fatura" match "Satış-Fatura". Because these are index
    /// initializers, a key repeated under that comparison would silently replace the earlier entry
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, PostingSourceInfo> Harita = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Satış-Fatura"] = new("Satış Faturası", KaynakBelgeKimligi.BelgeId),
        ["Satış-Fatura-İptal"] = new("Satış Faturası İptali", KaynakBelgeKimligi.BelgeId, false),
        ["Alış-Fatura"] = new("Alış Faturası", KaynakBelgeKimligi.BelgeId),
        ["Satış-COGS"] = new("Satış Maliyeti", KaynakBelgeKimligi.BelgeId),
        ["İrsaliyeİptal-COGS"] = new("İrsaliye İptali Maliyeti", KaynakBelgeKimligi.BelgeId),
        ["İade-Fatura-COGS"] = new("İade Maliyeti", KaynakBelgeKimligi.BelgeId),
        ["Gider-Fişi"] = new("Gider Fişi", KaynakBelgeKimligi.BelgeId),
        ["Gider-Fişi-İptal"] = new("Gider Fişi İptali", KaynakBelgeKimligi.BelgeId, false),
        ["Finans-Tahsilat"] = new("Tahsilat", KaynakBelgeKimligi.CariHareketId),
        ["Finans-Tahsilat-İptal"] = new("Tahsilat İptali", KaynakBelgeKimligi.CariHareketId, false),
        ["Finans-Tediye"] = new("Tediye", KaynakBelgeKimligi.CariHareketId),
        ["Finans-Tediye-İptal"] = new("Tediye İptali", KaynakBelgeKimligi.CariHareketId, false),
        ["Kur-Farki-Tahsilat"] = new("Tahsilat Kur Farkı", KaynakBelgeKimligi.CariHareketId),
        ["Kur-Farki-Tahsilat-İptal"] = new("Tahsilat Kur Farkı İptali", KaynakBelgeKimligi.CariHareketId, false),
        ["Kur-Farki-Tediye"] = new("Tediye Kur Farkı", KaynakBelgeKimligi.CariHareketId),
        ["Kur-Farki-Tediye-İptal"] = new("Tediye Kur Farkı İptali", KaynakBelgeKimligi.CariHareketId, false),
        ["Finans-Virman"] = new("Virman", KaynakBelgeKimligi.BelgeId),
        ["POS-Valor-Transfer"] = new("POS Valör Transferi", KaynakBelgeKimligi.BelgeId),
        ["Stok-Sayım"] = new("Stok Sayımı", KaynakBelgeKimligi.BelgeId),
        ["KDV-Mahsup"] = new("KDV Mahsubu", KaynakBelgeKimligi.DonemId),
        ["Kur-Reval"] = new("Kur Değerlemesi", KaynakBelgeKimligi.DonemId),
        ["Kur-Reval-Ters"] = new("Kur Değerlemesi Tersi", KaynakBelgeKimligi.DonemId, false),
        ["Kapanış-Sonuç"] = new("Dönem Sonucu", KaynakBelgeKimligi.DonemId),
        ["Kapanış-Devir"] = new("Devir", KaynakBelgeKimligi.DonemId),
        ["VALRETOR2013"] = new("Aktarım", KaynakBelgeKimligi.BelgeId, false),
    };

    /// <summary>
    /// A null input returns null without a lookup. Otherwise surrounding whitespace is trimmed
    /// first, so " KDV-Mahsup " finds the KDV-Mahsup entry.
    /// </summary>
    public static PostingSourceInfo? Bul(string? sourceModule)
        => sourceModule != null && Harita.TryGetValue(sourceModule.Trim(), out var b) ? b : null;

    /// <summary>
    /// Comparing with == true turns a null or unmapped module into false, so unknown modules are
    /// never scanned.
    /// </summary>
    public static bool OksuzTaramasinaGirer(string? sourceModule) => Bul(sourceModule)?.OksuzTaramasi == true;

    /// <summary>
    /// Fallback order: the mapped name, then the raw untrimmed input, then "Manuel" only when the
    /// input is null. An unmapped "XYZ" returns "XYZ".
    /// </summary>
    public static string Ad(string? sourceModule) => Bul(sourceModule)?.Ad ?? sourceModule ?? "Manuel";
}
