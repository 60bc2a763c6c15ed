namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// NC6 tablosundan gelen ürün grupları (Product Groups).
/// </summary>
public class ValretorGroupDto
{
    /// <summary>
    /// Codes are strings, so a leading zero such as 01 is kept.
    /// </summary>
    public string PKOD { get; set; } = string.Empty;   // Grup kodu (01, 02, 03...)
    public string PADI { get; set; } = string.Empty;   // Grup adı
}
