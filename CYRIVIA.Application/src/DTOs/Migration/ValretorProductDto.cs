namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// STOKLAR tablosundan gelen ürün verisi.
/// </summary>
public class ValretorProductDto
{
    // Tanımlayıcılar
    public string STK_FIRMA_STNO { get; set; } = string.Empty; // Üretici kodu
    /// <summary>
    /// These text fields default to empty rather than null, so callers can trim them without null
    /// checks.
    /// </summary>
    public string STK_FIRMA { get; set; } = string.Empty;      // Üretici adı
    public string STK_STNO { get; set; } = string.Empty;       // Ürün kodu (PK)
    public string STK_STADI { get; set; } = string.Empty;      // Ürün adı
    public string STK_KSTNO { get; set; } = string.Empty;      // Kısa kod
    public string STK_KADI { get; set; } = string.Empty;       // Kısa ad

    // Ölçü birimi ve gruplar
    public string STK_BIRIM { get; set; } = string.Empty;      // NC6 KOD
    /// <summary>
    /// Group and section codes are kept raw here; matching to target categories happens elsewhere.
    /// </summary>
    public string STK_GRUP { get; set; } = string.Empty;       // Grup (PaketGrupTanim)
    public string STK_BOLUM { get; set; } = string.Empty;      // Bölüm (RecUrunTipTanim)

    // Fiyatlar
    public decimal STK_KDVY { get; set; }  // KDV dahil satış fiyatı
    /// <summary>
    /// Kept as a decimal; the rate scale is not checked here.
    /// </summary>
    public decimal STK_OTVY { get; set; }  // ÖTV oranı
    public string STK_PARA { get; set; } = string.Empty;       // Para birimi (NC2 CO)

    // Fiyat listeleri
    public decimal STK_LFIY { get; set; }  // Liste fiyatı
    public decimal STK_FIY1 { get; set; }  // Fiyat 1
    public decimal STK_FIY2 { get; set; }  // Fiyat 2
    public decimal STK_FIY3 { get; set; }  // Fiyat 3
    public decimal STK_FIY4 { get; set; }  // Fiyat 4

    // TSE/Sertifikalar
    public string STK_TSE { get; set; } = string.Empty;        // TSE etiket (1/0)
    public string STK_TSEK { get; set; } = string.Empty;       // TSE kapsamı
    public string STK_UIZIN { get; set; } = string.Empty;      // TSE uzman numarası

    // Ambalaj ve boyutlar
    public decimal STK_KOLI_ICI { get; set; }   // Koli içi adet (Kapasite)
    public decimal STK_PAKET_ICI { get; set; }  // Paket içi adet
    public decimal STK_EN { get; set; }         // En (cm)
    public decimal STK_BOY { get; set; }        // Boy (cm)
    public decimal STK_YUK { get; set; }        // Yükseklik (cm)
    public decimal STK_BRUT { get; set; }       // Brüt desi
    public decimal STK_NET { get; set; }        // Net kg

    // Ek bilgiler
    public string STK_RAF { get; set; } = string.Empty;        // Ambar raf
    public string STK_ACIK1 { get; set; } = string.Empty;      // Açıklama 1
    public string STK_ACIK2 { get; set; } = string.Empty;      // Açıklama 2
    public string STK_ACIK3 { get; set; } = string.Empty;      // Açıklama 3
    public string STK_ACIK4 { get; set; } = string.Empty;      // Açıklama 4
    public string STK_ACIK5 { get; set; } = string.Empty;      // Açıklama 5
    public decimal STK_LIMIT { get; set; }      // Stok limit

    // Barkodlar
    public string STK_BCNO { get; set; } = string.Empty;       // Barkod 1
    public string STK_KBCNO { get; set; } = string.Empty;      // Barkod 2 (koli)
}
