/*
 * Stores a customer-specific due period in days, tied to a business partner and optionally to a
 * shared payment term record through the two navigation properties.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Customer
{
    /// <summary>Müşteriye özel vade (gün); IsDefault olan ve tarihi geçerli kayıt esas alınır.</summary>
    public class CustomerPaymentTerm : BaseEntity
    {
        public int CustomerId { get; set; }
        public int? PaymentTermId { get; set; }
        public int DueDays { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Defaults to midnight of the creation day, since DateTime.Today has no time part.
        /// </summary>
        public DateTime EffectiveDate { get; set; } = DateTime.Today;
        public DateTime? ExpiryDate { get; set; }

        public virtual BusinessPartner? Customer { get; set; }
        public virtual PaymentTerm? PaymentTerm { get; set; }
    }
}
