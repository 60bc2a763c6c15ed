using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Tedarikçinin bir dönemdeki mal kabul kalitesi: kabul/red sayıları, kabul oranı, PPM ve not.
/// </summary>
public class SupplierQualityRating : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    public DateTime RatingDate { get; set; }
    public string? RatingPeriod { get; set; }
    public int TotalReceipts { get; set; }
    public int AcceptedReceipts { get; set; }
    public int RejectedReceipts { get; set; }
    public int NonConformances { get; set; }
    public decimal AcceptanceRate { get; set; }
    public decimal PPMRate { get; set; }
    public SupplierRating Rating { get; set; }
    public string? Comments { get; set; }
}
