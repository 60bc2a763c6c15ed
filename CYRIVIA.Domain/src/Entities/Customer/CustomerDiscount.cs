/*
 * Defines a customer's discount rules: the discount header, its ordered tier rows and the
 * exclusions that switch discounting off for a product, a category or all. The records only hold
 * data, and nothing here applies dates, quantities or priority.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Customer
{
    /// <summary>
    /// Müşteri iskontosu: ürüne, kategoriye ya da genel. Üç kademeli yüzde (ya da kademe
    /// satırları) CascadeStrategy ile birleştirilir; MaxDiscountPercentage toplamı sınırlar.
    /// </summary>
    public class CustomerDiscount : AuditableEntity
    {
        public int CustomerId { get; set; }
        /// <summary>
        /// A new discount defaults to GENERAL type and the Multiplicative strategy, and ProductId
        /// and CategoryId are not checked against the type.
        /// </summary>
        public CustomerDiscountType DiscountType { get; set; } = CustomerDiscountType.GENERAL;
        public int? ProductId { get; set; }
        public int? CategoryId { get; set; }
        public DiscountCascadeStrategy CascadeStrategy { get; set; } = DiscountCascadeStrategy.Multiplicative;
        public decimal? MaxDiscountPercentage { get; set; }
        public decimal Discount1Percentage { get; set; }
        public decimal Discount2Percentage { get; set; }
        public decimal Discount3Percentage { get; set; }
        /// <summary>
        /// MinQuantity and MaxQuantity are optional bounds; either may be null, and no order
        /// between them is enforced.
        /// </summary>
        public decimal? MinQuantity { get; set; }
        public decimal? MaxQuantity { get; set; }
        /// <summary>
        /// DateTime.Today is read when the object is built, giving the local date at midnight, and
        /// any later assignment replaces it.
        /// </summary>
        public DateTime EffectiveDate { get; set; } = DateTime.Today;
        public DateTime? ExpiryDate { get; set; }
        public int Priority { get; set; }
        public string? Description { get; set; }

        public virtual BusinessPartner Customer { get; set; } = null!;
        public virtual Product? Product { get; set; }
        public virtual ProductCategory? Category { get; set; }
        public virtual ICollection<CustomerDiscountTier> Tiers { get; set; } = new List<CustomerDiscountTier>();
    }

    /// <summary>İskontonun sıralı kademesi; varsa üç sabit yüzdenin yerine geçer.</summary>
    public class CustomerDiscountTier : BaseEntity
    {
        public int DiscountId { get; set; }
        /// <summary>
        /// TierSequence gives the tier's position, and uniqueness within one discount is not
        /// enforced here.
        /// </summary>
        public int TierSequence { get; set; }
        public string? TierName { get; set; }
        public decimal DiscountPercentage { get; set; }

        public virtual CustomerDiscount? Discount { get; set; }
    }

    /// <summary>Müşteri için iskonto uygulanmayacak ürün/kategori (ya da tümü).</summary>
    public class CustomerDiscountExclusion : BaseEntity
    {
        public int CustomerId { get; set; }
        /// <summary>
        /// Exclusions default to Product scope and to the same local-midnight EffectiveDate.
        /// </summary>
        public ExclusionScope Scope { get; set; } = ExclusionScope.Product;
        public int? ProductId { get; set; }
        public int? CategoryId { get; set; }
        public DateTime EffectiveDate { get; set; } = DateTime.Today;
        public DateTime? ExpiryDate { get; set; }
        public string? Reason { get; set; }

        public virtual BusinessPartner Customer { get; set; } = null!;
        public virtual Product? Product { get; set; }
        public virtual ProductCategory? Category { get; set; }
    }
}
