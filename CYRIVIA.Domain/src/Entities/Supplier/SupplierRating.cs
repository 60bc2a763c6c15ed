namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Satıcı derecelendirme
/// </summary>
public enum SupplierRating
{
    /// <summary>
    /// A - Mükemmel
    /// </summary>
    A,
    
    /// <summary>
    /// B - İyi
    /// </summary>
    B,
    
    /// <summary>
    /// C - Ortalama
    /// </summary>
    C,
    
    /// <summary>
    /// D - Ortalamanın altında
    /// </summary>
    D,
    
    /// <summary>
    /// F - Kötü
    /// </summary>
    F
}
