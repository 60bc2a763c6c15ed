namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// KMBZ tablosundan gelen ödeme/tahsilat makbuzu verisi.
/// KASMAKBUZUNU_2XX tablolarından gelen JOIN neticesi.
/// </summary>
public class ValretorPaymentReceiptDto
{
    /// <summary>
    /// UNION ALL neticesi tüm fiş numaraları. KMB (tahsilat) ve ODM (ödeme) Num[1]=15.
    /// </summary>
    public string NUM { get; set; } = string.Empty;

    /// <summary>
    /// Tarih
    /// </summary>
    public string TAR { get; set; } = string.Empty;

    /// <summary>
    /// Para birimi
    /// </summary>
    public string PARA { get; set; } = string.Empty;

    /// <summary>
    /// Cari hesap numarası (120./320.)
    /// </summary>
    public string CHNO { get; set; } = string.Empty;

    /// <summary>
    /// Cari hesap adı
    /// </summary>
    public string CHADI { get; set; } = string.Empty;

    /// <summary>
    /// Kasa/Banka numarası
    /// </summary>
    public string ALT_NO { get; set; } = string.Empty;

    /// <summary>
    /// Kasa/Banka adı
    /// </summary>
    public string ALT_ADI { get; set; } = string.Empty;

    /// <summary>
    /// Karşı cari hesap numarası
    /// </summary>
    public string KR_CHNO { get; set; } = string.Empty;

    /// <summary>
    /// Karşı cari hesap adı
    /// </summary>
    public string KR_CHADI { get; set; } = string.Empty;

    /// <summary>
    /// Açıklama 1
    /// </summary>
    public string ACIK1 { get; set; } = string.Empty;

    /// <summary>
    /// Açıklama 2 (KR_CHNO KMB/ODM olduğunda genellikle çek verileri, e.g "Unvan|VadeTarihi")
    /// </summary>
    public string ACIK2 { get; set; } = string.Empty;

    /// <summary>
    /// Tip (KMB=Tahsilat, ODM=Ödeme)
    /// </summary>
    public string TIP { get; set; } = string.Empty;

    /// <summary>
    /// Evrak numarası
    /// </summary>
    public string EVRAK { get; set; } = string.Empty;

    /// <summary>
    /// İptal durumu (1 veya E)
    /// </summary>
    public string IPTAL { get; set; } = string.Empty;

    /// <summary>
    /// Tutar (PADALLL kolonundan)
    /// </summary>
    public decimal TUTAR { get; set; }

    /// <summary>
    /// Kur (PADALLLKR kolonundan)
    /// </summary>
    public decimal KUR { get; set; }

    /// <summary>
    /// Döviz tutarı (PADALLLDV kolonundan)
    /// </summary>
    public decimal DOVIZ { get; set; }

    /// <summary>
    /// Trimmed values used for lookups, since source fields may be padded.
    /// </summary>
    public string TrimmedNum => NUM.Trim();
    public string TrimmedChno => CHNO.Trim();
    /// <summary>
    /// Same cancellation rule as transfers: trimmed 1, or E in any case; empty means not cancelled.
    /// </summary>
    public bool IsCancelled => IPTAL.Trim() == "1" || IPTAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);
}
