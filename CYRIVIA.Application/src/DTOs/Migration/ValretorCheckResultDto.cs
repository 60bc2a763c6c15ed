namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// ACS_HAREKET tablosundan gelen çek hareket kaydı (portföy numarası ile).
/// </summary>
public class ValretorCheckResultDto
{
    /// <summary>
    /// Portfolio number plus sequence; one check can have several movement rows.
    /// </summary>
    public string PORTFOY_NO_SIRA { get; set; } = string.Empty;  // Portföy numarası+sıra (eşleştirme anahtarı)
    public string ISLEM_TAR { get; set; } = string.Empty;        // İşlem tarihi
    public string SONUC_TAR { get; set; } = string.Empty;        // Sonuç tarihi
    /// <summary>
    /// Compare via TrimmedSonuc; the raw value may carry padding.
    /// </summary>
    public string SONUC { get; set; } = string.Empty;            // Sonuç (TAH, BORC, CIK, TEK, BRD, DEV, GIR, MDH, MEM, TMI)
    public string VRK_CHNO { get; set; } = string.Empty;         // Verilen fiş cari hesap kodu
    public string CIK_CHNO { get; set; } = string.Empty;         // Çıkış fiş cari hesap kodu
    public decimal TUTAR { get; set; }                           // Tutar
    public string ACIK { get; set; } = string.Empty;             // Açıklama

    public string TrimmedPortfoyNoSira => PORTFOY_NO_SIRA.Trim();
    public string TrimmedSonuc => SONUC.Trim();
}
