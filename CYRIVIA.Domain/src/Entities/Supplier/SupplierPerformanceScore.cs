/*
 * Holds one scoring period for a supplier: raw counts, four part scores, an overall score and a
 * rating, all stored as given.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Tedarikçinin bir dönemdeki performans puanları (teslimat, kalite, fiyat, hizmet) ve genel notu.
/// </summary>
public class SupplierPerformanceScore : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    /// <summary>
    /// The period dates have no default, and nothing checks that the start comes before the end.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// The counts are stored beside the scores, and nothing here derives DeliveryScore from the
    /// delivery counts or OverallScore from the part scores.
    /// </summary>
    public int TotalOrders { get; set; }
    public int OnTimeDeliveries { get; set; }
    public int QualityIssues { get; set; }
    public decimal DeliveryScore { get; set; }
    public decimal QualityScore { get; set; }
    public decimal PriceScore { get; set; }
    public decimal ServiceScore { get; set; }
    public decimal OverallScore { get; set; }
    public SupplierRating Rating { get; set; }
    public string? Notes { get; set; }
}
