namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Valretor2013 SFASI2 tablosundan gelen cari-ürün ilişki verisi (sipariş için).
/// </summary>
public class ValretorCustomerProductDto
{
    /// <summary>
    /// Cari kodu (SFA_CKOD)
    /// </summary>
    public string CustomerCode { get; set; } = string.Empty;

    /// <summary>
    /// Ürün kodu (SFA_STNO)
    /// </summary>
    public string ProductCode { get; set; } = string.Empty;

    /// <summary>
    /// Trim edilmiş cari kodu
    /// </summary>
    public string TrimmedCustomerCode => CustomerCode.Trim();

    /// <summary>
    /// Trim edilmiş ürün kodu
    /// </summary>
    public string TrimmedProductCode => ProductCode.Trim();
}
