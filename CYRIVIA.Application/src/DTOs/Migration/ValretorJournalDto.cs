namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// FSASIS tablosundan gelen fiş/yevmiye başlık verisi.
/// </summary>
public class ValretorJournalHeaderDto
{
    /// <summary>
    /// Dates, years and numbers here are raw strings and are not parsed in this type.
    /// </summary>
    public string FSS_MNUM { get; set; } = string.Empty;      // Fiş numarası
    public string FSS_TIP { get; set; } = string.Empty;       // Fiş tipi (FA, S, M, KD, DS, DD, BH, vb.)
    public string FSS_TAR { get; set; } = string.Empty;       // Fiş tarihi
    public string FSS_YILI { get; set; } = string.Empty;      // Yıl
    public string FSS_FIS_TUR { get; set; } = string.Empty;   // Fiş türü
    public string FSS_PLASNO { get; set; } = string.Empty;    // Plasiyer numarası
    public string FSS_ACIK { get; set; } = string.Empty;      // Açıklama
    /// <summary>
    /// Header totals are carried as read and are not checked against the detail lines.
    /// </summary>
    public decimal FSS_BOR { get; set; }                       // Toplam borç
    public decimal FSS_ALA { get; set; }                       // Toplam alacak

    /// <summary>
    /// Trim edilmiş fiş numarası
    /// </summary>
    public string TrimmedMnum => FSS_MNUM.Trim();
}

/// <summary>
/// FSDATA tablosundan gelen fiş detay/satır verisi.
/// </summary>
public class ValretorJournalDetailDto
{
    /// <summary>
    /// Key that also joins FSDATA2 rows through FSD2_MNUM_SIRA.
    /// </summary>
    public string FSD_MNUM_SIRA { get; set; } = string.Empty; // NUM + sıra (PK)
    public string FSD_TAR { get; set; } = string.Empty;       // Tarih
    public string FSD_KNUM { get; set; } = string.Empty;      // Kayıt numarası
    public string FSD_CHNO { get; set; } = string.Empty;      // Cari hesap numarası / hesap kodu
    public string FSD_CHADI { get; set; } = string.Empty;     // Hesap adı
    public string FSD_ACIK { get; set; } = string.Empty;      // Açıklama
    public string FSD_ALT_NO { get; set; } = string.Empty;    // Alt numara
    public string FSD_PARA { get; set; } = string.Empty;      // Para birimi
    public string FSD_YILI { get; set; } = string.Empty;      // Yıl
    /// <summary>
    /// A line can hold both debit and credit; neither is forced to zero.
    /// </summary>
    public decimal FSD_BOR { get; set; }                       // Borç
    public decimal FSD_ALA { get; set; }                       // Alacak
    public decimal FSD_KUR { get; set; }                       // Kur
    public decimal FSD_DOVIZ { get; set; }                     // Döviz karşılığı
    public decimal FSD_KDVY { get; set; }                      // KDV'li tutar

    /// <summary>
    /// Trim edilmiş sıra numarası
    /// </summary>
    public string TrimmedMnumSira => FSD_MNUM_SIRA.Trim();

    /// <summary>
    /// Trim edilmiş cari hesap numarası
    /// </summary>
    public string TrimmedChno => FSD_CHNO.Trim();

    /// <summary>
    /// Trim edilmiş alt numara
    /// </summary>
    public string TrimmedAltNo => FSD_ALT_NO.Trim();
}

/// <summary>
/// FSDATA2 tablosundan gelen fiş detay ek bilgisi (makbuz/fatura versiyonu).
/// </summary>
public class ValretorJournalDetail2Dto
{
    /// <summary>
    /// Joined to FSDATA by matching the trimmed key to TrimmedMnumSira.
    /// </summary>
    public string FSD2_MNUM_SIRA { get; set; } = string.Empty; // FSDATA2 PK -> FSDATA'ya FK
    public string FSD2_ODKOD { get; set; } = string.Empty;    // Ödeme/alış kodu
    public string FSD2_ODADI { get; set; } = string.Empty;    // Ödeme/alış adı
    public string FSD2_EVRAK { get; set; } = string.Empty;    // Evrak numarası
    public string FSD2_HESVN { get; set; } = string.Empty;    // Hesap versiyonu
    public string FSD2_EVTAR { get; set; } = string.Empty;    // Evrak tarihi

    /// <summary>
    /// Trim edilmiş sıra numarası
    /// </summary>
    public string TrimmedMnumSira => FSD2_MNUM_SIRA.Trim();

    /// <summary>
    /// Trim edilmiş ödeme kodu
    /// </summary>
    public string TrimmedOdkod => FSD2_ODKOD.Trim();
}

/// <summary>
/// HESDETAY tablosundan gelen hesap açılış/bakiye verisi.
/// </summary>
public class ValretorAccountOpeningDto
{
    /// <summary>
    /// Opening balances are matched to accounts by the trimmed account number.
    /// </summary>
    public string HD_HESNO { get; set; } = string.Empty;      // Hesap numarası
    public string HD_TAR { get; set; } = string.Empty;        // Tarih
    public decimal HD_BOR { get; set; }                        // Borç
    public decimal HD_ALA { get; set; }                        // Alacak

    /// <summary>
    /// Trim edilmiş hesap numarası
    /// </summary>
    public string TrimmedHesno => HD_HESNO.Trim();
}
