namespace CYRIVIA.Reporting.Warehouse;

/// <summary>
/// Tek bir plandaki, 1. veya 2. katmandaki bir koli kutusu.
///
/// X/Y/EnCm/BoyCm taban düzleminde, santimetre biriminde verilir.
/// </summary>
public sealed class PaletKoliKutusu
{
    /// <summary>
    /// X and Y give the box position on the pallet base and, with EnCm and BoyCm, are all in
    /// centimetres.
    /// </summary>
    public decimal X { get; init; }
    public decimal Y { get; init; }
    public decimal EnCm { get; init; }
    public decimal BoyCm { get; init; }
    /// <summary>
    /// Separates boxes of the first and second layer; Katman1 and Katman2 on the instruction hold
    /// the two lists.
    /// </summary>
    public int Katman { get; init; }
    public int Sira { get; init; }
    /// <summary>
    /// A rotated box can carry swapped dimensions, so EnCm and BoyCm are read as given and not
    /// taken from the carton length and width.
    /// </summary>
    public bool Dondurulmus { get; init; }
}

/// <summary>
/// Paleti yükleyen operatöre basılan "Palet Yükleme Talimatı" PDF'sinin verisi.
///
/// Boyut birimi: cm. Ağırlık birimi: kg.
/// </summary>
public sealed class PaletYuklemeTalimatiVerisi
{
    // --- Başlık bandı ---
    public string PlanKodu { get; init; } = "";
    public string PlanAdi { get; init; } = "";
    public string Durum { get; init; } = "";

    // --- Ürün ---
    public string UrunKodu { get; init; } = "";
    public string UrunAdi { get; init; } = "";
    public string TemelBirimKodu { get; init; } = "";

    // --- Koli ---
    public string KoliTanimAdi { get; init; }
    public decimal KoliUzunlukCm { get; init; }
    public decimal KoliGenislikCm { get; init; }
    public decimal KoliYukseklikCm { get; init; }
    /// <summary>
    /// Null means the weight is unknown, not zero; the totals below are nullable for the same
    /// reason.
    /// </summary>
    public decimal? KoliBrutKg { get; init; }
    public decimal? KoliIciAdet { get; init; }

    // --- Palet tipi ---
    public string PaletTipi { get; init; } = "";
    public decimal PaletUzunlukCm { get; init; }
    public decimal PaletGenislikCm { get; init; }

    // --- İstif düzeni (özet sayılar) ---
    public int KatmanBasinaKoli { get; init; }
    public int KatmanSayisi { get; init; }
    public int ToplamKoli { get; init; }
    public decimal? ToplamAdet { get; init; }
    public decimal? ToplamBrutKg { get; init; }
    public decimal ToplamYukseklikCm { get; init; }
    public decimal TabanDolulukYuzde { get; init; }
    public decimal TasmaCm { get; init; }
    public string Durus { get; init; }
    public string Desen { get; init; }
    public bool KilitliIstif { get; init; }

    // --- İstif düzeni görseli (yukarıdan bakış kutuları) ---
    public IReadOnlyList<PaletKoliKutusu> Katman1 { get; init; } = Array.Empty<PaletKoliKutusu>();
    public IReadOnlyList<PaletKoliKutusu> Katman2 { get; init; } = Array.Empty<PaletKoliKutusu>();

    // --- 3D/2D görüntü (çağıran encode eder) ---
    public byte[]? Goruntu3D { get; init; }

    // --- Uyarılar ---
    public IReadOnlyList<string> Uyarilar { get; init; } = Array.Empty<string>();

    // --- Talimatı hazırlayan + tarih ---
    public string HazirlayanKullanici { get; init; }
    /// <summary>
    /// Local time, evaluated when each object is created unless set.
    /// </summary>
    public DateTime Tarih { get; init; } = DateTime.Now;
}
