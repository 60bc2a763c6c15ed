/*
 * Defines a named, dated product list and its ordered items; each item joins one list to one
 * product by id, with navigation properties on both sides.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Customer;

/// <summary>Müşterilere toplu atanabilen ürün listesi; EffectiveDate ile ExpiryDate arasında geçerlidir.</summary>
public class ProductList : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public virtual ICollection<ProductListItem> Items { get; set; } = new List<ProductListItem>();
}

/// <summary>Ürün listesindeki bir ürün; SortOrder listedeki sırasıdır.</summary>
public class ProductListItem : BaseEntity
{
    public int ProductListId { get; set; }
    /// <summary>
    /// The null! initializer only silences the nullable warning; the property holds null until
    /// something sets or loads it.
    /// </summary>
    public virtual ProductList ProductList { get; set; } = null!;
    public int ProductId { get; set; }
    public virtual Product Product { get; set; } = null!;
    public int SortOrder { get; set; }
}
