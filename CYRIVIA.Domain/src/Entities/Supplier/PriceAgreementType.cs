namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Fiyat anlaşması türleri
/// </summary>
public enum PriceAgreementType
{
    /// <summary>
    /// Sabit fiyat
    /// </summary>
    FIXED,
    
    /// <summary>
    /// İndirimli fiyat (yüzde)
    /// </summary>
    DISCOUNT_PERCENTAGE,
    
    /// <summary>
    /// Miktar bazlı fiyat
    /// </summary>
    VOLUME_BASED,
    
    /// <summary>
    /// Sözleşme bazlı fiyat
    /// </summary>
    CONTRACT,
    
    /// <summary>
    /// Promosyonlu fiyat
    /// </summary>
    PROMOTIONAL
}
