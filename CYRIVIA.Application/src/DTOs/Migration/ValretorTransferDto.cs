namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VIRMAN tablosundan gelen virman (hesaplar arası transfer) verisi.
/// </summary>
public class ValretorTransferDto
{
    /// <summary>
    /// Dates, currency and flags remain raw strings for later parsing.
    /// </summary>
    public string VM_NUM { get; set; } = string.Empty;       // Virman numarası (PK)
    public string VM_TAR { get; set; } = string.Empty;       // Tarih
    public string VM_ACHNO { get; set; } = string.Empty;     // Ana hesap kodu
    public string VM_ACHADI { get; set; } = string.Empty;    // Ana hesap adı
    public string VM_BCHNO { get; set; } = string.Empty;     // Borç hesap numarası
    public string VM_BCHADI { get; set; } = string.Empty;    // Borç hesap adı
    public decimal VM_TUTAR { get; set; }                      // Tutar
    public string VM_PARA { get; set; } = string.Empty;      // Para birimi
    public decimal VM_KUR { get; set; }                        // Kur
    public decimal VM_DOVIZ { get; set; }                      // Döviz karşılığı
    public string VM_TIP { get; set; } = string.Empty;       // Tip
    public string VM_EVRAK { get; set; } = string.Empty;     // Evrak numarası
    public string VM_ISIM { get; set; } = string.Empty;      // İşlem adı
    public string VM_ACIKLAMA { get; set; } = string.Empty;  // Açıklama
    public string VM_ABANKA { get; set; } = string.Empty;    // Ana banka
    public string VM_BBANKA { get; set; } = string.Empty;    // Borç banka
    /// <summary>
    /// Cancelled when the trimmed value is 1 or E in any case.
    /// </summary>
    public string VM_IPTAL { get; set; } = string.Empty;     // İptal durumu

    /// <summary>
    /// Trim edilmiş virman numarası
    /// </summary>
    public string TrimmedNum => VM_NUM.Trim();

    /// <summary>
    /// İptal mı?
    /// </summary>
    public bool IsCancelled => VM_IPTAL.Trim() == "1" || VM_IPTAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);
}
