using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Customer;

/// <summary>
/// Müşteriye tanımlı ürün (tek ürün ya da bir ürün listesi üzerinden); EffectiveDate ile
/// ExpiryDate arasında geçerlidir.
/// </summary>
public class CustomerProductAssignment : BaseEntity
{
    public int CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int? ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public int? ProductListId { get; set; }
    public virtual ProductList? ProductList { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpiryDate { get; set; }
}
