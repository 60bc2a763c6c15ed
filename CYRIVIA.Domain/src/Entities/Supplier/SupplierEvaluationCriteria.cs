namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Değerlendirme kriterleri
/// </summary>
public enum SupplierEvaluationCriteria
{
    /// <summary>
    /// Kalite performansı
    /// </summary>
    QUALITY,
    
    /// <summary>
    /// Teslimat performansı
    /// </summary>
    DELIVERY,
    
    /// <summary>
    /// Fiyat rekabeti
    /// </summary>
    PRICE,
    
    /// <summary>
    /// Hizmet kalitesi
    /// </summary>
    SERVICE,
    
    /// <summary>
    /// İletişim
    /// </summary>
    COMMUNICATION,
    
    /// <summary>
    /// Esneklik
    /// </summary>
    FLEXIBILITY,
    
    /// <summary>
    /// Teknik yetkinlik
    /// </summary>
    TECHNICAL_CAPABILITY,
    
    /// <summary>
    /// Finansal güvenilirlik
    /// </summary>
    FINANCIAL_STABILITY
}
