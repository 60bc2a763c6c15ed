using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Resolves the payment term for a customer through three layers:
///
///   1. Customer-specific override — a <see cref="CustomerPaymentTerm"/>,
///      matched to a <see cref="PaymentTerm"/> by DueDays.
///   2. Business partner term — the customer's own <c>PaymentDueDays</c>.
///   3. System default — the <see cref="PaymentTerm"/> flagged <c>IsDefault</c>.
/// </summary>
public static class PaymentTermResolver
{
    /// <summary>
    /// Returns null when no layer matches and no term is flagged default.
    /// </summary>
    public static PaymentTerm? FromCustomer(
        BusinessPartner customer,
        IReadOnlyList<PaymentTerm> terms,
        CustomerPaymentTerm? customerSpecific = null)
    {
        // With no terms, null is returned even when an override or due days exist.
        if (terms.Count == 0)
            return null;

        if (customerSpecific != null)
        {
            // An override whose DueDays matches no term falls through to the customer's own days
            // rather than returning null.
            var byCustomerDueDays = terms.FirstOrDefault(pt => pt.DueDays == customerSpecific.DueDays);
            if (byCustomerDueDays != null)
                return byCustomerDueDays;
        }

        if (customer.PaymentDueDays.HasValue)
        {
            // When several terms share a DueDays value, the first in list order wins.
            var byBpDueDays = terms.FirstOrDefault(pt => pt.DueDays == customer.PaymentDueDays.Value);
            if (byBpDueDays != null)
                return byBpDueDays;
        }

        // Last resort: whichever row is flagged as the system default.
        return terms.FirstOrDefault(pt => pt.IsDefault);
    }

    /// <summary>
    /// Picks the customer-specific override that is currently in effect
    /// (IsDefault, IsActive, and within its effective date window). Returns
    /// <c>null</c> if the customer has no valid override.
    /// </summary>
    public static CustomerPaymentTerm? PickValidSpecific(
        IEnumerable<CustomerPaymentTerm> customerTerms)
    {
        var today = DateTime.Today;
        // Expiry is inclusive, so an override is still valid on its expiry date; the latest
        // effective date wins among overlaps.
        return customerTerms
            .Where(t => t.IsDefault
                && t.IsActive
                && t.EffectiveDate.Date <= today
                && (!t.ExpiryDate.HasValue || t.ExpiryDate.Value.Date >= today))
            .OrderByDescending(t => t.EffectiveDate)
            .FirstOrDefault();
    }
}
