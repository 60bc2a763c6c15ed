/*
 * Picks the payment term for a customer by falling through a fixed order of sources: an explicit
 * source term, then the preferred term when it equals the stored one, then the customer's current
 * default customer-specific term, then the partner's PaymentDueDays, then the active default term.
 * Only active, non-deleted PaymentTerm rows are ever returned. Every query is read with
 * AsNoTracking. The result is null when no step finds a term.
 */
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public static class PaymentTermResolution
{
    public const string VadeYokMesaji = "Bu carinin vade tanımı yok. Önce cari kartına vade girin.";

    public static async Task<PaymentTerm?> ResolveAsync(
        CyriviaDbContext context,
        int customerId,
        int? preferredPaymentTermId,
        int? sourceTermId = null,
        int? currentStoredTermId = null,
        CancellationToken cancellationToken = default)
    {
        // An inactive or deleted source term does not fail the call; it falls through to the next
        // step.
        if (sourceTermId.HasValue)
        {
            var source = await GetActiveTermAsync(context, sourceTermId.Value, cancellationToken);
            if (source != null)
                return source;
        }

        // The preferred term is honored only when it matches the stored term; if
        // currentStoredTermId is null the comparison is false and the step is skipped.
        if (preferredPaymentTermId.HasValue &&
            preferredPaymentTermId.Value == currentStoredTermId)
        {
            var preferred = await GetActiveTermAsync(context, preferredPaymentTermId.Value, cancellationToken);
            if (preferred != null)
                return preferred;
        }

        var terms = await context.Set<PaymentTerm>()
            .Where(t => t.IsActive && !t.IsDeleted)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        // EffectiveDate < tomorrow admits any time today, e.g. a 15:00 start today qualifies; the
        // latest effective record wins.
        var specific = await context.Set<CustomerPaymentTerm>()
            .Where(t =>
                t.CustomerId == customerId &&
                t.IsDefault &&
                t.IsActive &&
                !t.IsDeleted &&
                t.EffectiveDate < tomorrow &&
                (t.ExpiryDate == null || t.ExpiryDate >= today))
            .OrderByDescending(t => t.EffectiveDate)
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken);

        if (specific != null)
        {
            // The match is by DueDays, not by Id; the customer term only selects which general
            // term to use.
            var exact = terms.FirstOrDefault(t => t.DueDays == specific.DueDays);
            if (exact != null)
                return exact;
        }

        var paymentDueDays = await context.Set<BusinessPartner>()
            .Where(p => p.Id == customerId)
            .Select(p => p.PaymentDueDays)
            .FirstOrDefaultAsync(cancellationToken);

        // Null or zero due days skip straight to the default term.
        if (paymentDueDays.HasValue && paymentDueDays.Value > 0)
        {
            var exactByCustomerDefault = terms.FirstOrDefault(t => t.DueDays == paymentDueDays.Value);
            if (exactByCustomerDefault != null)
                return exactByCustomerDefault;

            // A tie goes to the longer term: for 45 days, terms of 30 and 60 are both 15 away, so
            // 60 is chosen.
            var closestByCustomerDefault = terms
                .OrderBy(t => Math.Abs(t.DueDays - paymentDueDays.Value))
                .ThenByDescending(t => t.DueDays)
                .FirstOrDefault();

            if (closestByCustomerDefault != null)
                return closestByCustomerDefault;
        }

        return terms.FirstOrDefault(t => t.IsDefault);
    }

    private static Task<PaymentTerm?> GetActiveTermAsync(
        CyriviaDbContext context, int termId, CancellationToken cancellationToken) =>
        context.Set<PaymentTerm>()
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == termId && t.IsActive && !t.IsDeleted, cancellationToken);
}
