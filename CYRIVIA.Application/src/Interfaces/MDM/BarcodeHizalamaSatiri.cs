namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Bir önek için hizalama sonucunu gösteren tek satırlık kayıt: eski/yeni
/// imleç, eski/yeni serbest sıra ipucu ve doluluk sayımı.
/// </summary>
public sealed record BarcodeHizalamaSatiri(
    int ConfigId,
    string MarkaAdi,
    string TamOnek,
    int EskiCurrentSequence,
    int YeniCurrentSequence,
    int EskiNextFreeHint,
    int YeniNextFreeHint,
    int KullanilanSlot,
    int MaxKullanilanSlot,
    int IlkBosSlot,
    int ToplamSlot,
    bool GeriAlmaOlurdu,
    bool Uygulandi)
{
    /// <summary>Max(0, ToplamSlot − KullanilanSlot).</summary>
    public int KalanSlot => Math.Max(0, ToplamSlot - KullanilanSlot);

    /// <summary>KullanilanSlot / ToplamSlot × 100.</summary>
    public double DolulukYuzdesi => ToplamSlot <= 0 ? 0 : KullanilanSlot * 100.0 / ToplamSlot;
}

/// <summary>
/// Barkod hizalama tablo sonucu.
/// </summary>
public sealed class BarcodeHizalamaRaporu
{
    /// <summary>
    /// One row per prefix config; the lists start empty rather than null so callers can iterate
    /// without checks.
    /// </summary>
    public List<BarcodeHizalamaSatiri> Satirlar { get; init; } = new();

    public List<string> CozulemeyenDegerler { get; init; } = new();

    public string? HataMesaji { get; init; }

    public List<string> Uyarilar { get; init; } = new();

    public bool KuruCalisma { get; init; }

    public int TarananDeger { get; init; }

    public int DeftereEklenen { get; init; }

    public int ZatenVardi { get; init; }

    public int YabanciOnek { get; init; }

    public int TuretilmisKayit { get; init; }

    /// <summary>
    /// Success depends only on HataMesaji being null; Uyarilar and CozulemeyenDegerler can be
    /// non-empty on a successful report.
    /// </summary>
    public bool Basarili => HataMesaji == null;
}
