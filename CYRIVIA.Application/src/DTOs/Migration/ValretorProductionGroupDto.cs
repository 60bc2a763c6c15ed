namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// US_MASTER tablosundan gelen üretim grubu bilgisi (distinct join na gelir).
/// </summary>
public class ValretorProductionGroupDto
{
    /// <summary>
    /// RecordCount is the number of source rows that share this group.
    /// </summary>
    public string US_GRPNO { get; set; } = string.Empty;     // Grup kodu
    public string US_GRPAD { get; set; } = string.Empty;     // Grup adı
    public int RecordCount { get; set; }                       // Kayıt sayısı
}

/// <summary>
/// US_MASTER tablosundan gelen üretim fiş header bilgisi.
/// </summary>
public class ValretorProductionHeaderDto
{
    public string US_NUM { get; set; } = string.Empty;       // Fiş numarası
    public DateTime US_TARIH { get; set; }                     // Tarih
    public string US_GRPNO { get; set; } = string.Empty;     // Grup kodu
    public string US_GRPAD { get; set; } = string.Empty;     // Grup adı
    /// <summary>
    /// Total raw-material value of the slip, not a quantity.
    /// </summary>
    public decimal US_HAMUR { get; set; }                      // Toplam hammadde değeri
    public bool US_UIMAL { get; set; }                         // Üretim imalatı mı?
    public bool US_PAKET { get; set; }                         // Paketleme mi?
}

/// <summary>
/// US_DETAY tablosundan gelen üretim fiş detay bilgisi.
/// </summary>
public class ValretorProductionLineDto
{
    /// <summary>
    /// Lines are tied to a header by comparing this with US_NUM.
    /// </summary>
    public string UR_KNUM { get; set; } = string.Empty;      // Fiş numarası (header ile match)
    public string UR_STNO { get; set; } = string.Empty;      // Ürün kodu
    public string UR_STAD { get; set; } = string.Empty;      // Ürün adı
    public string UR_PRTN { get; set; } = string.Empty;      // Parti numarası
    public decimal UR_ADET { get; set; }                       // Miktar
    /// <summary>
    /// A line may be marked consumed, produced, both or neither; the flags are independent.
    /// </summary>
    public bool UR_SARF { get; set; }                          // Sarf edildi mi?
    public bool UR_IMAL { get; set; }                          // Üretilen ürün mü?
    public DateTime? UR_SKTT { get; set; }                     // Son kullanma tarihi
    public decimal UR_FIRE { get; set; }                       // Fire miktarı
}
