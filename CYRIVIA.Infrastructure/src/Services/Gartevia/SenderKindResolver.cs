/*
 * Labels each despatch summary as a return, a purchase or a self transfer, and links it to a
 * matching business partner. Every summary starts as a purchase. Active partners whose tax number
 * matches a target VKN are then loaded. A summary's kind comes first from a default partner for
 * that VKN, then from the past year's sales-versus-purchase invoice counts, and last from any
 * partner's type. Any exception during this lookup leaves the values already set in place.
 * Self-transfer marking runs last, so it overrides every earlier choice.
 */
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public static class SenderKindResolver
{
    public const string Return = "İade";
    public const string Purchase = "Satın Alma";
    public const string Unknown = "Bilinmiyor";
    public const string SelfTransfer = "Kendi Transferi";


    public static async Task ResolveAsync(CyriviaDbContext context, IEnumerable<EDespatchSummary> despatches, string? companyVkn = null, CancellationToken ct = default)
    {
        var all = despatches?.ToList() ?? new List<EDespatchSummary>();
        if (all.Count == 0) return;

        // Summaries with no VKN, or with no partner found, keep this purchase label.
        foreach (var d in all) d.SenderKind = Purchase;

        var vkns = all
            .Select(d => d.TargetVknTckn?.Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .Distinct()
            .ToList();

        // With no VKN there is nothing to look up, so only the self-transfer check runs.
        if (vkns.Count == 0) { ApplySelfTransfer(all, companyVkn); return; }

        try
        {
            var partners = await context.BusinessPartners
                .Where(bp => bp.TaxNumber != null && vkns.Contains(bp.TaxNumber) && bp.IsActive)
                .Select(bp => new { bp.Id, bp.TaxNumber, bp.PartnerType, bp.IsVknDefault, bp.CompanyName })
                .AsNoTracking()
                .ToListAsync(ct);

            var vknToKind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in partners.Where(p => p.IsVknDefault))
            {
                var vkn = p.TaxNumber.Trim();
                var isCustomer = p.PartnerType is BusinessPartnerType.Customer or BusinessPartnerType.Both;
                // A Return already set by a default customer for this VKN is kept, so a default
                // supplier with the same VKN cannot turn it back into Purchase.
                if (vknToKind.TryGetValue(vkn, out var existing) && existing == Return) continue;
                vknToKind[vkn] = isCustomer ? Return : Purchase;
            }

            // This fallback map covers every matched partner, including those not flagged as the
            // VKN default.
            var kindByPartnerVkn = BuildKindMap(partners.Select(p => (p.TaxNumber, p.PartnerType)));
		var idToVkn = partners.ToDictionary(p => p.Id, p => p.TaxNumber.Trim());
		var balance = await FaturaDengesiAsync(context, idToVkn, ct);

            foreach (var d in all)
            {
                var vkn = d.TargetVknTckn?.Trim();
                if (string.IsNullOrEmpty(vkn)) continue;

                // The order of the three checks sets the precedence: default partner, then invoice
                // balance, then partner type.
                if (vknToKind.TryGetValue(vkn, out var fromDefaultPartner))
                { d.SenderKind = fromDefaultPartner; continue; }

                // For example, 5 sales and 2 purchase invoices give Return. Equal counts, such as
                // 3 and 3, fall through to the partner-type map.
                if (balance.TryGetValue(vkn, out var b) && b.sales != b.purchase)
                { d.SenderKind = b.sales > b.purchase ? Return : Purchase; continue; }

                if (kindByPartnerVkn.TryGetValue(vkn, out var fromKind))
                    d.SenderKind = fromKind;
            }

            foreach (var d in all)
            {
                var vkn = d.TargetVknTckn?.Trim();
                if (string.IsNullOrEmpty(vkn)) continue;
                var matches = partners.Where(p => string.Equals(p.TaxNumber.Trim(), vkn, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0) continue;
                // The partner type sought follows the kind just chosen, so a Return prefers a
                // customer record.
                var istenenTip = string.Equals(d.SenderKind, Return, StringComparison.OrdinalIgnoreCase) ? BusinessPartnerType.Customer : BusinessPartnerType.Supplier;
                // Ties are broken by default flag, then wanted type, then Both, then lowest Id.
                // This makes the pick repeatable when one VKN has several partners.
                var partner = matches
                    .OrderByDescending(p => p.IsVknDefault)
                    .ThenByDescending(p => p.PartnerType == istenenTip)
                    .ThenByDescending(p => p.PartnerType == BusinessPartnerType.Both)
                    .ThenBy(p => p.Id)
                    .First();
                d.MatchedPartnerId = partner.Id;
                d.MatchedPartnerName = partner.CompanyName;
                // A partner of type Both counts as a customer only when the summary was judged a
                // Return.
                d.MatchedPartnerIsCustomer = partner.PartnerType == BusinessPartnerType.Customer || (partner.PartnerType == BusinessPartnerType.Both && string.Equals(d.SenderKind, Return, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { }

        // This call sits outside the try, so it runs even when the partner lookup failed.
        ApplySelfTransfer(all, companyVkn);
    }

    private static void ApplySelfTransfer(List<EDespatchSummary> all, string? companyVkn)
    {
        var bizVkn = DigitsOnly(companyVkn);
        // A company VKN with fewer than 10 digits, including null, turns off self-transfer
        // marking. Formatting is ignored, so "123-456-7890" compares as "1234567890".
        if (bizVkn.Length < 10) return;

        foreach (var d in all)
            if (DigitsOnly(d.TargetVknTckn) == bizVkn)
                d.SenderKind = SelfTransfer;
    }

    private static string DigitsOnly(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private static async Task<Dictionary<string, (int sales, int purchase)>> FaturaDengesiAsync(CyriviaDbContext context, Dictionary<int, string> idToVkn, CancellationToken ct)
    {
        var result = new Dictionary<string, (int sales, int purchase)>(StringComparer.OrdinalIgnoreCase);
        if (idToVkn.Count == 0) return result;

        var ids = idToVkn.Keys.ToList();
        // Only invoices dated on or after this day one year ago are counted.
        var esik = DateTime.Today.AddYears(-1);

        var sales = await context.SalesInvoices
            .Where(i => !i.IsDeleted && i.InvoiceDate >= esik && ids.Contains(i.CustomerId))
            .GroupBy(i => i.CustomerId)
            .Select(g => new { PartnerId = g.Key, Adet = g.Count() })
            .ToListAsync(ct);

        var purchase = await context.PurchaseInvoices
            .Where(i => !i.IsDeleted && i.InvoiceDate >= esik && ids.Contains(i.SupplierId))
            .GroupBy(i => i.SupplierId)
            .Select(g => new { PartnerId = g.Key, Adet = g.Count() })
            .ToListAsync(ct);

        foreach (var s in sales)
            if (idToVkn.TryGetValue(s.PartnerId, out var vkn))
            {
                // A VKN seen for the first time starts at (0, 0). Partners sharing a VKN add their
                // counts into one entry.
                var cur = result.TryGetValue(vkn, out var c) ? c : (0, 0);
                result[vkn] = (cur.Item1 + s.Adet, cur.Item2);
            }

        foreach (var p in purchase)
            if (idToVkn.TryGetValue(p.PartnerId, out var vkn))
            {
                var cur = result.TryGetValue(vkn, out var c) ? c : (0, 0);
                result[vkn] = (cur.Item1, cur.Item2 + p.Adet);
            }
        return result;
    }

    /// <summary>
    /// Customer and Both always write Return, while Supplier writes Purchase only when the VKN has
    /// no entry yet. Return therefore wins whatever the input order. For example, a Supplier row
    /// followed by a Customer row with the same VKN gives Return.
    /// </summary>
    public static Dictionary<string, string> BuildKindMap(IEnumerable<(string TaxNumber, BusinessPartnerType PartnerType)> partners)
	{
		var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var p in partners)
		{
			// Blank tax numbers are skipped instead of creating an empty key.
			if (string.IsNullOrWhiteSpace(p.TaxNumber)) continue;
			var vkn = p.TaxNumber.Trim();
			var isCustomer = p.PartnerType == BusinessPartnerType.Customer || p.PartnerType == BusinessPartnerType.Both;
			if (isCustomer) dict[vkn] = Return;
			else if (!dict.ContainsKey(vkn)) dict[vkn] = Purchase;
		}
		return dict;
	}
}
