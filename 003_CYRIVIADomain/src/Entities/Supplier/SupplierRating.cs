namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Satıcı derecelendirme
/// </summary>
public enum SupplierRating
{
    /// <summary>
    /// A - Mükemmel
    /// </summary>
    A_EXCELLENT,
    
    /// <summary>
    /// B - İyi
    /// </summary>
    B_GOOD,
    
    /// <summary>
    /// C - Ortalama
    /// </summary>
    C_AVERAGE,
    
    /// <summary>
    /// D - Ortalamanın altında
    /// </summary>
    D_BELOW_AVERAGE,
    
    /// <summary>
    /// F - Kötü
    /// </summary>
    F_POOR
}
