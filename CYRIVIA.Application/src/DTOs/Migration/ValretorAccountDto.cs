namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Valretor2013 PLASIYER tablosundan gelen muhasebe hesabı verisi.
/// </summary>
public class ValretorAccountDto
{
    /// <summary>
    /// Hesap kodu (PL_HESNO) - Örn: 001.01.001, 100.001.001
    /// </summary>
    public string PL_HESNO { get; set; } = string.Empty;

    /// <summary>
    /// Hesap adı (PL_ADI)
    /// </summary>
    public string PL_ADI { get; set; } = string.Empty;

    /// <summary>
    /// Bakiye tipi (PL_AK) - "P" = Pasif, boş = Aktif
    /// </summary>
    public string PL_AK { get; set; } = string.Empty;

    /// <summary>
    /// Toplam borç (PL_BOR)
    /// </summary>
    public decimal PL_BOR { get; set; }

    /// <summary>
    /// Toplam alacak (PL_ALA)
    /// </summary>
    public decimal PL_ALA { get; set; }

    /// <summary>
    /// Aktif mi? (PL_AK != "P" ise true)
    /// </summary>
    public bool IsActive => PL_AK.Trim() != "P";

    /// <summary>
    /// Trim edilmiş kod
    /// </summary>
    public string TrimmedCode => PL_HESNO.Trim();

    /// <summary>
    /// Trim edilmiş ad
    /// </summary>
    public string TrimmedName => PL_ADI.Trim();
}
