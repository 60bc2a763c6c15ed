namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// FSDATA tablosundan gelen fiş/yevmiye detay satır verisi.
/// Cari hesap borç/alacak hareketlerini (tahsilat, ödeme, fatura etkileri) çeker.
/// </summary>
public class ValretorFisdataDto
{
    /// <summary>
    /// Fiş numarası + satır sırası (composite key)
    /// </summary>
    public string FSD_MNUM_SIRA { get; set; } = string.Empty;

    /// <summary>
    /// Cari hesap kodu
    /// </summary>
    public string FSD_CHNO { get; set; } = string.Empty;

    /// <summary>
    /// Cari hesap adı
    /// </summary>
    public string FSD_CHADI { get; set; } = string.Empty;

    /// <summary>
    /// Fiş tarihi
    /// </summary>
    public string FSD_TAR { get; set; } = string.Empty;

    /// <summary>
    /// Vade tarihi (nullable)
    /// </summary>
    public string FSD_VTAR { get; set; } = string.Empty;

    /// <summary>
    /// Para birimi
    /// </summary>
    public string FSD_PARA { get; set; } = string.Empty;

    /// <summary>
    /// Evrak numarası
    /// </summary>
    public string FSD_EVRAK { get; set; } = string.Empty;

    /// <summary>
    /// Açıklama (FA eşleştirmesi için fatura numarası içerir)
    /// </summary>
    public string FSD_ACIK { get; set; } = string.Empty;

    /// <summary>
    /// Borç tutarı (Fatura/Alış)
    /// </summary>
    public decimal FSD_BOR { get; set; }

    /// <summary>
    /// Alacak tutarı (Tahsilat/Ödeme)
    /// </summary>
    public decimal FSD_ALA { get; set; }

    /// <summary>
    /// Döviz borç
    /// </summary>
    public decimal FSD_DBOR { get; set; }

    /// <summary>
    /// Döviz alacak
    /// </summary>
    public decimal FSD_DALA { get; set; }

    /// <summary>
    /// Kur
    /// </summary>
    public decimal FSD_KUR { get; set; }

    /// <summary>
    /// Fiş numarasındaki ilk 2 hane (FA, KMB, TAH, ODM, S, M)
    /// </summary>
    public string TipCode => FSD_MNUM_SIRA.Length >= 2
        ? FSD_MNUM_SIRA.Substring(0, 2).ToUpperInvariant()
        : FSD_MNUM_SIRA.ToUpperInvariant();
}
