namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Satıcı belge türleri
/// </summary>
public enum SupplierDocumentType
{
    /// <summary>
    /// Sözleşme
    /// </summary>
    CONTRACT,
    
    /// <summary>
    /// Sertifika
    /// </summary>
    CERTIFICATE,
    
    /// <summary>
    /// Lisans
    /// </summary>
    LICENSE,
    
    /// <summary>
    /// Kalite raporu
    /// </summary>
    QUALITY_REPORT,
    
    /// <summary>
    /// Denetim raporu
    /// </summary>
    AUDIT_REPORT,
    
    /// <summary>
    /// Sigorta
    /// </summary>
    INSURANCE,
    
    /// <summary>
    /// Vergi levhası
    /// </summary>
    TAX_CERTIFICATE,
    
    /// <summary>
    /// Diğer
    /// </summary>
    OTHER
}
