namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Valretor2013 SKONTO/ÖZEL SKONTO (SC)/NC6TOPLULUKDUSUR tablosundan gelen iskonto verisi.
/// </summary>
public class ValretorDiscountDto
{
    /// <summary>
    /// Cari kodu (SK_FAKNO veya notedskonto[12] key[0])
    /// </summary>
    public string CustomerCode { get; set; } = string.Empty;

    /// <summary>
    /// Ürün kodu (SK_STNO veya notedskonto[12] key[1])
    /// </summary>
    public string ProductCode { get; set; } = string.Empty;

    /// <summary>
    /// Grup kodu (SC_GR_KOD veya NC6TOPLULUKDUSUR[14])
    /// </summary>
    public string GroupCode { get; set; } = string.Empty;

    /// <summary>
    /// Birinci iskonto oranı
    /// </summary>
    public decimal Discount1 { get; set; }

    /// <summary>
    /// İkinci iskonto oranı
    /// </summary>
    public decimal Discount2 { get; set; }

    /// <summary>
    /// Üçüncü iskonto oranı
    /// </summary>
    public decimal Discount3 { get; set; }

    /// <summary>
    /// Sabit fiyat (SF_FIY veya NC6TOPLULUKDUSUR[15])
    /// </summary>
    public decimal FixedPrice { get; set; }

    /// <summary>
    /// Başlangıç tarihi
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Bitiş tarihi
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Trim edilmiş cari kodu
    /// </summary>
    public string TrimmedCustomerCode => CustomerCode.Trim();

    /// <summary>
    /// Trim edilmiş ürün kodu
    /// </summary>
    public string TrimmedProductCode => ProductCode.Trim();

    /// <summary>
    /// Trim edilmiş grup kodu
    /// </summary>
    public string TrimmedGroupCode => GroupCode.Trim();

    /// <summary>
    /// Ürün kodu var mı?
    /// </summary>
    public bool HasProduct => !string.IsNullOrWhiteSpace(TrimmedProductCode);

    /// <summary>
    /// Sabit fiyat var mı?
    /// </summary>
    public bool HasFixedPrice => FixedPrice > 0;

    /// <summary>
    /// Grup kodu var mı?
    /// </summary>
    public bool HasGroup => !string.IsNullOrWhiteSpace(TrimmedGroupCode);
}
