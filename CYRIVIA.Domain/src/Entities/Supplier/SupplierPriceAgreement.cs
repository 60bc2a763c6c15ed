using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Tedarikçiyle bir ürün için yapılan fiyat sözleşmesi; geçerlilik aralığında satın alma geçmişi
/// aramasında gösterilir. Bitiş tarihi boşsa süresizdir.
/// </summary>
public class SupplierPriceAgreement : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public decimal Price { get; set; }
    public string? AgreementType { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
