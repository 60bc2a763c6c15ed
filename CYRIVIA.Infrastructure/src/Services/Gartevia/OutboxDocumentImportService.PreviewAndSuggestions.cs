/*
 * Builds a preview of a sales accounting voucher from matched product lines, and suggests existing
 * business partners for a typed customer name. The preview debits one customer account with the
 * sum of net line totals and tax. It then credits revenue and tax accounts, grouped by codes taken
 * from tax records that are loaded once per call. Suggestions come from scoring the company names
 * of active partners in memory with StringSimilarity. Both methods use the DbContext the caller
 * passes in.
 */
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    public async Task<AccountingPreview> BuildSalesAccountingPreviewAsync(
        CyriviaDbContext ctx,
        int customerId,
        string customerName,
        List<ProductMatchResult> matched,
        CancellationToken ct,
        bool isExport = false)
    {
        // Serves as the customer account when no customer id is given, and also as the revenue
        // group key for lines with no tax record or no revenue code.
        const string fallbackCariAccount = "120";

        // An empty match list returns a fresh preview without any database query.
        if (matched.Count == 0)
            return new AccountingPreview();

        // Batch-load tax records: eliminates N+1 queries per source line.
        var taxIds = matched
            .Where(m => m.MatchedTaxId is not null)
            .Select(m => m.MatchedTaxId!.Value)
            .Distinct()
            .ToList();

        // Lookups use the key MatchedTaxId ?? 0, so a line with no tax id, or an id with no row,
        // resolves to null here.
        var taxInfo = (await ctx.Set<Tax>()
                .Where(t => taxIds.Contains(t.Id))
                .Select(t => new { t.Id, t.SalesRevenueAccountCode, t.SalesTaxAccountCode })
                .ToListAsync(ct))
            .ToDictionary(t => t.Id);

        // Total net revenue and total tax are computed before any CARİ account
        // resolution because the single-sided voucher uses the sum of both legs as debit.
        var totalRevenue = matched.Sum(m => m.SourceLine.LineTotal);
        var totalTax = matched.Sum(m => m.SourceLine.TaxAmount);

        var preview = new AccountingPreview();

        // ── CARİ debit (hesap sözleşmesi: sales voucher debits CARİ) ──────────
        var cariCode = fallbackCariAccount;
        // A customerId of zero or below keeps the fallback code and marks the name with " (yeni)".
        // Otherwise the partner code is passed on, and it is null when no row matches.
        if (customerId > 0)
        {
            var bpCode = await ctx.BusinessPartners
                .Where(b => b.Id == customerId)
                .Select(b => b.PartnerCode)
                .FirstOrDefaultAsync(ct);
            cariCode = ResolveCariSub120(bpCode);
        }
        // Example: line totals 100 and 50 with tax 18 and 9 give a debit of 177.
        preview.VoucherRows.Add(new AccountingPreviewVoucherRow
        {
            AccountCode = cariCode,
            AccountName = customerId > 0 ? customerName : customerName + " (yeni)",
            Debit       = totalRevenue + totalTax,
            Credit      = 0
        });

        // ── Revenue credits grouped by RevenueAccountCode ─────────────────────
        var revenueGroups = matched
            .GroupBy(m => taxInfo.GetValueOrDefault(m.MatchedTaxId ?? 0)?.SalesRevenueAccountCode ?? fallbackCariAccount)
            .Select(g => new { Code = g.Key, Amt = g.Sum(x => x.SourceLine.LineTotal) })
            .Where(x => x.Amt != 0)
            .ToList();

        // Revenue groups that sum to zero were dropped, but negative sums stay as negative
        // credits. Account names are looked up one group at a time.
        foreach (var group in revenueGroups)
        {
            preview.VoucherRows.Add(new AccountingPreviewVoucherRow
            {
                AccountCode = group.Code,
                AccountName = await AccountNameAsync(ctx, group.Code, ct),
                Debit       = 0,
                Credit      = group.Amt
            });
        }

        // ── Tax credits grouped by ResolveTaxAccountCode ──────────────────────
        var taxGroups = matched
            .Where(m => m.SourceLine.TaxAmount != 0)
            .GroupBy(m => ResolveTaxAccountCode(
                taxInfo.GetValueOrDefault(m.MatchedTaxId ?? 0)?.SalesRevenueAccountCode,
                taxInfo.GetValueOrDefault(m.MatchedTaxId ?? 0)?.SalesTaxAccountCode,
                isExport))
            .Select(g => new { Code = g.Key, Amt = g.Sum(x => x.SourceLine.TaxAmount) })
            .Where(x => x.Amt > 0)
            .ToList();

        // Only tax groups with a positive sum become rows. The group key depends on the revenue
        // code, the tax code and isExport together.
        foreach (var group in taxGroups)
        {
            preview.VoucherRows.Add(new AccountingPreviewVoucherRow
            {
                AccountCode = group.Code,
                AccountName = await AccountNameAsync(ctx, group.Code, ct),
                Debit       = 0,
                Credit      = group.Amt
            });
        }

        // ── Totals (sum over voucher rows, not over line items) ───────────────
        preview.TotalDebit  = preview.VoucherRows.Sum(r => r.Debit);
        // The totals are summed over the rows actually added, so groups that were filtered out are
        // left out of the totals.
        preview.TotalCredit = preview.VoucherRows.Sum(r => r.Credit);

        return preview;
    }

    // ---------------------------------------------------------------- autocomplete

    public async Task<List<CustomerSuggestion>> FindCustomerSuggestionsAsync(
        CyriviaDbContext ctx,
        string? name,
        CancellationToken ct)
    {
        // A null or blank name returns an empty list without querying the database.
        if (string.IsNullOrWhiteSpace(name))
            return new List<CustomerSuggestion>();

        // Every active, non-deleted partner is loaded untracked, because similarity scoring cannot
        // run in SQL.
        var candidates = await ctx.BusinessPartners
            .Where(b => b.IsActive && !b.IsDeleted)
            .Select(b => new
            {
                b.Id,
                b.CompanyName,
                b.TaxNumber,
                b.PartnerCode,
                b.PartnerType
            })
            .AsNoTracking()
            .ToListAsync(ct);

        // Partners with a score below 0.4 are discarded. Customer or Both partners rank above all
        // others whatever their score, so a Customer at 0.5 comes before a Supplier at 0.9. At
        // most five results are returned.
        var scored = candidates
            .Select(x => new
            {
                c = x,
                s = StringSimilarity(name, x.CompanyName)
            })
            .Where(x => x.s >= 0.4)
            .OrderByDescending(x => x.c.PartnerType == BusinessPartnerType.Customer
                                 || x.c.PartnerType == BusinessPartnerType.Both)
            .ThenByDescending(x => x.s)
            .Take(5)
            .Select(x => new CustomerSuggestion
            {
                Id          = x.c.Id,
                CompanyName = x.c.CompanyName,
                TaxNumber   = x.c.TaxNumber,
                PartnerCode = x.c.PartnerCode,
                Score       = x.s
            })
            .ToList();

        return scored;
    }
}
