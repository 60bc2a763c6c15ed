/*
 * Fills the partner-match fields on the given invoice summaries in place and returns nothing. One
 * query fetches partners for all distinct trimmed tax numbers, then each invoice picks its best
 * match in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    /// <summary>
    /// Matches each invoice's sender tax number against active business partners. Preference:
    /// VKN-default first, then suppliers, then partners of both kinds, then the lowest id.
    /// Lookup failures are swallowed so the inbox still loads.
    /// </summary>
    private async Task MatchPartnersAsync(List<EInvoiceSummary> faturalar)
    {
        try
        {
            // Trimming and de-duplicating keep the database list short; if no tax number is left,
            // the database is not queried.
            var vkns = faturalar
                .Select(i => i.TargetVknTckn?.Trim())
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .ToList();
            if (vkns.Count == 0) return;

            await using var db = await _contextFactory.CreateDbContextAsync();
            // The database filters on exact tax-number values, and the loop below compares again
            // after trimming, ignoring case.
            var partners = await db.BusinessPartners
                .Where(bp => bp.TaxNumber != null && vkns.Contains(bp.TaxNumber) && bp.IsActive)
                .Select(bp => new { bp.Id, bp.TaxNumber, bp.PartnerType, bp.IsVknDefault, bp.CompanyName })
                .AsNoTracking()
                .ToListAsync();

            foreach (var fatura in faturalar)
            {
                var vkn = fatura.TargetVknTckn?.Trim();
                if (string.IsNullOrEmpty(vkn)) continue;

                var matches = partners
                    .Where(p => string.Equals(p.TaxNumber.Trim(), vkn, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // An invoice with no match keeps any match fields it already had; they are not
                // cleared.
                if (matches.Count == 0) continue;

                // True sorts first under descending order. For example, a non-default Customer
                // with id 3 and a non-default Supplier with id 7 yield id 7.
                var best = matches
                    .OrderByDescending(p => p.IsVknDefault)
                    .ThenByDescending(p => p.PartnerType == BusinessPartnerType.Supplier)
                    .ThenByDescending(p => p.PartnerType == BusinessPartnerType.Both)
                    .ThenBy(p => p.Id)
                    .First();

                fatura.MatchedPartnerId = best.Id;
                fatura.MatchedPartnerName = best.CompanyName;
                // A partner of type Both counts as not a customer.
                fatura.MatchedPartnerIsCustomer = best.PartnerType == BusinessPartnerType.Customer;
            }
        }
        catch
        {
        }
    }
}
