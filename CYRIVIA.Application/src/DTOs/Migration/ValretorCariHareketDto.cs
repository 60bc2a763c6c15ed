namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VALRETOR DB_CARHAR cari hareket satırı.
/// </summary>
public class ValretorCariHareketDto
{
    public string CH_NUM_YAG_SIRA { get; set; } = string.Empty; // Hareket sıra anahtarı
    public string CH_CHNO { get; set; } = string.Empty;         // Cari kodu
    public string CH_TAR { get; set; } = string.Empty;          // Tarih (yyyyMMdd)
    public string CH_TIP { get; set; } = string.Empty;          // Hareket tipi (TH, TD, MF, ...)
    public string CH_EVRAK { get; set; } = string.Empty;        // Evrak no
    public string CH_VADE { get; set; } = string.Empty;         // Vade tarihi
    public string CH_ACIK { get; set; } = string.Empty;         // Açıklama
    public string CH_KNUM { get; set; } = string.Empty;         // Kaynak fiş no
    public string CH_PARA { get; set; } = string.Empty;         // Para birimi
    public decimal CH_KUR { get; set; }
    public decimal CH_BOR { get; set; }
    public decimal CH_ALA { get; set; }
    public decimal CH_DBOR { get; set; }                         // Döviz borç
    public decimal CH_DALA { get; set; }                         // Döviz alacak

    public string TrimmedChno => CH_CHNO.Trim();
    public bool IsCustomer => TrimmedChno.StartsWith("120");
    public bool IsSupplier => TrimmedChno.StartsWith("320");
    public string TrimmedTip => CH_TIP.Trim();
    public string TrimmedEvrak => CH_EVRAK.Trim();
    public string TrimmedKnum => CH_KNUM.Trim();
    public string TrimmedAcik => CH_ACIK.Trim();
}
