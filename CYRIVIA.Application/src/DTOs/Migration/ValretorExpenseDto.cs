namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// GIDER tablosundan gelen gider başlık verisi.
/// </summary>
public class ValretorExpenseDto
{
    /// <summary>
    /// Expense header; detail rows join through GDT_NUM.
    /// </summary>
    public string GD_NUM { get; set; } = string.Empty;      // Fiş numarası (PK)
    public string GD_TAR { get; set; } = string.Empty;      // Tarih
    public string GD_CHNO { get; set; } = string.Empty;     // Borç hesap numarası
    public string GD_CHADI { get; set; } = string.Empty;    // Borç hesap adı
    public string GD_GCHNO { get; set; } = string.Empty;    // Gider hesap numarası
    public string GD_GCHADI { get; set; } = string.Empty;   // Gider hesap adı
    public string GD_KCHNO { get; set; } = string.Empty;    // KDV hesap numarası
    public string GD_KCHADI { get; set; } = string.Empty;   // KDV hesap adı
    public decimal GD_KUR { get; set; }                      // Kur
    public decimal GD_DOVIZ { get; set; }                    // Döviz karşılığı
    /// <summary>
    /// Amount, tax and total are carried as read and not cross-checked here.
    /// </summary>
    public decimal GD_TUTAR { get; set; }                    // Tutar
    public string GD_PARA { get; set; } = string.Empty;     // Para birimi
    public decimal GD_KDVY { get; set; }                     // KDV'li tutar
    public decimal GD_KDV { get; set; }                      // KDV tutarı
    public decimal GD_YEK { get; set; }                      // YEK tutarı
    public string GD_TIP { get; set; } = string.Empty;      // Tip
    public string GD_EVRAK { get; set; } = string.Empty;    // Evrak numarası
    /// <summary>
    /// Unlike transfers and receipts, only 1 counts as cancelled here; E does not.
    /// </summary>
    public string GD_IPTAL { get; set; } = string.Empty;    // İptal durumu

    /// <summary>
    /// Trim edilmiş fiş numarası
    /// </summary>
    public string TrimmedNum => GD_NUM.Trim();

    /// <summary>
    /// Trim edilmiş borç hesap numarası
    /// </summary>
    public string TrimmedChno => GD_CHNO.Trim();

    /// <summary>
    /// İptal mı?
    /// </summary>
    public bool IsCancelled => GD_IPTAL.Trim() == "1";

    /// <summary>
    /// Trim edilmiş gider hesap numarası
    /// </summary>
    public string TrimmedGchno => GD_GCHNO.Trim();
}

/// <summary>
/// GIDETAY tablosundan gelen gider detay verisi.
/// </summary>
public class ValretorExpenseDetailDto
{
    /// <summary>
    /// Several detail rows share one header number, ordered by GDT_SIRA.
    /// </summary>
    public string GDT_NUM { get; set; } = string.Empty;      // Fiş numarası (FK)
    public decimal GDT_SIRA { get; set; }                     // Sıra numarası
    public string GDT_GCHNO { get; set; } = string.Empty;   // Gider hesap numarası
    public string GDT_GCHADI { get; set; } = string.Empty;  // Gider hesap adı
    public decimal GDT_KDVY { get; set; }                    // KDV yüzdesi
    public decimal GDT_TUTAR { get; set; }                   // Tutar (KDV hariç)
    public decimal GDT_KDV { get; set; }                     // KDV tutarı
    /// <summary>
    /// Carried as read; not recomputed from GDT_TUTAR plus GDT_KDV.
    /// </summary>
    public decimal GDT_YEKUN { get; set; }                   // KDV dahil tutar
    public string GDT_KCHNO { get; set; } = string.Empty;   // KDV hesap numarası
    public string GDT_KCHADI { get; set; } = string.Empty;  // KDV hesap adı

    /// <summary>
    /// Trim edilmiş fiş numarası
    /// </summary>
    public string TrimmedNum => GDT_NUM.Trim();

    /// <summary>
    /// Trim edilmiş gider hesap numarası
    /// </summary>
    public string TrimmedGchno => GDT_GCHNO.Trim().Replace("-", ".");

    /// <summary>
    /// Trim edilmiş KDV hesap numarası
    /// </summary>
    public string TrimmedKchno => GDT_KCHNO.Trim().Replace("-", ".");
}
