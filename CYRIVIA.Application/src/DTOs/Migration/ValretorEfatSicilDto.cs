/*
 * E-invoice registry row read from VALRETOR, with every column kept as raw text except the series
 * number.
 */
namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VALRETOR EFAT_SICIL e-fatura kaydı (fiş no → UUID, durum, seri).
/// </summary>
public class ValretorEfatSicilDto
{
    public string EFS_KNUM { get; set; } = string.Empty;
    public string EFS_KOD { get; set; } = string.Empty;
    public string EFS_YIL { get; set; } = string.Empty;
    public long EFS_SERI { get; set; }
    public string EFS_UUID { get; set; } = string.Empty;
    public string EFS_DURUM { get; set; } = string.Empty;
    public string EFS_KONAY { get; set; } = string.Empty;
    public string EFS_TURU { get; set; } = string.Empty;
    public string EFS_TIPI { get; set; } = string.Empty;
    public string EFS_TIPDET { get; set; } = string.Empty;

    /// <summary>
    /// Trims both ends on every read, so callers compare against the trimmed text while EFS_KNUM
    /// keeps any padding.
    /// </summary>
    public string TrimmedKnum => EFS_KNUM.Trim();
}
