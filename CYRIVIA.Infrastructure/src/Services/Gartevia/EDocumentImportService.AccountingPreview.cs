/*
 * Builds a read-only accounting preview for imported e-document lines without saving anything.
 * Products, accounting groups, taxes and the supplier are each loaded in one batched query and
 * kept in dictionaries keyed by id. Each line then gets a stock and VAT account, and lines that
 * got a stock account are summed per account. A return produces a fixed-code debit plus per-rate
 * VAT debits; otherwise the per-account sums become debit rows. Either way, one partner credit row
 * carries the rounded total.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Accounting;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Gartevia
{
    public partial class EDocumentImportService : IEDocumentImportService
    {
        public async Task<AccountingPreview> LookupAccountingPreviewAsync(
            List<ProductMatchResult> matchedLines,
            int? supplierId,
            bool isReturn,
            string? creditAccountCode)
        {
            // The context comes from the factory and is disposed when the method returns, so the
            // preview never shares tracked state with other work.
            using var db = await _dbContextFactory.CreateDbContextAsync();

            // Ids are de-duplicated before the IN query; ToDictionary cannot hit duplicate keys
            // because each row is one entity id.
            var productIds = matchedLines.Where(l => l.MatchedProductId.HasValue).Select(l => l.MatchedProductId!.Value).Distinct().ToList();
            var productMap = await db.Set<Product>().Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.AccountingGroupId, p.ProductType }).AsNoTracking().ToListAsync();
            var productLookup = productMap.ToDictionary(p => p.Id);

            var groupIds = productLookup.Values.Where(p => p.AccountingGroupId.HasValue).Select(p => p.AccountingGroupId!.Value).Distinct().ToList();
            var groupMap = await db.Set<AccountingGroup>().Where(g => groupIds.Contains(g.Id))
                .Select(g => new { g.Id, g.PurchaseAccountCode }).AsNoTracking().ToListAsync();
            var groupLookup = groupMap.ToDictionary(g => g.Id);

            var taxIds = matchedLines.Where(l => l.MatchedTaxId.HasValue).Select(l => l.MatchedTaxId!.Value).Distinct().ToList();
            var taxMap = await db.Set<Tax>().Where(t => taxIds.Contains(t.Id))
                .Select(t => new { t.Id, t.PurchaseTaxAccountCode }).AsNoTracking().ToListAsync();
            var taxLookup = taxMap.ToDictionary(t => t.Id);

            // Both stay null when no supplier id is given or no partner row matches; later labels
            // fall back to generic names.
            string? cariAdi = null;
            string? cariKod = null;
            if (supplierId.HasValue)
            {
                var partner = await db.BusinessPartners.AsNoTracking()
                    .Where(p => p.Id == supplierId.Value)
                    .Select(p => new { p.CompanyName, p.PartnerCode })
                    .FirstOrDefaultAsync();
                cariAdi = partner?.CompanyName;
                cariKod = partner?.PartnerCode;
            }

            var preview = new AccountingPreview();
            decimal totalNet = 0m;
            decimal totalVat = 0m;
            var stockAccumulator = new Dictionary<string, decimal>();
            var vatAccumulator = new Dictionary<string, decimal>();

            foreach (var line in matchedLines)
            {
                // A missing SourceLine yields zero rate and amounts, so such a line adds nothing
                // to the totals even if it gets an account.
                var previewLine = new AccountingPreviewLine
                {
                    LineNumber = line.LineNumber,
                    ProductName = line.SourceLine?.ProductName ?? line.MatchedProductName ?? "",
                    IsMatched = line.MatchedProductId.HasValue,
                    VatRate = line.SourceLine?.TaxPercent ?? 0,
                    NetAmount = line.SourceLine?.LineTotal ?? 0,
                    VatAmount = line.SourceLine?.TaxAmount ?? 0
                };

                // The VAT code is resolved for every line; a null is passed when the line has no
                // tax or the tax id was not found.
                var vatCode = PurchaseLineAccountResolver.ResolveVatCode(
                    line.MatchedTaxId.HasValue && taxLookup.TryGetValue(line.MatchedTaxId.Value, out var tx)
                        ? tx.PurchaseTaxAccountCode : null);

                string? stockCode = null;
                // Account precedence: a found product uses a trimmed DebitAccountOverride, else
                // its group's purchase code and product type. Only when the product is unmatched
                // or missing from the lookup is a manual AccountCode used, which also marks the
                // line as matched.
                if (line.MatchedProductId.HasValue && productLookup.TryGetValue(line.MatchedProductId.Value, out var prod))
                {
                    if (!string.IsNullOrWhiteSpace(line.DebitAccountOverride))
                    {
                        stockCode = line.DebitAccountOverride.Trim();
                    }
                    else
                    {
                        var grpCode = prod.AccountingGroupId.HasValue && groupLookup.TryGetValue(prod.AccountingGroupId.Value, out var grp)
                            ? grp.PurchaseAccountCode : null;
                        stockCode = PurchaseLineAccountResolver.ResolveStockCode(grpCode, prod.ProductType);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(line.AccountCode))
                {
                    stockCode = line.AccountCode.Trim();
                    previewLine.IsMatched = true;
                }

                // Lines without a stock code stay in Lines for display but are left out of the
                // totals and the voucher rows.
                if (stockCode != null)
                {
                    previewLine.StockAccountCode = stockCode;
                    previewLine.StockAccountName = !string.IsNullOrWhiteSpace(line.AccountName)
                        ? line.AccountName! : PurchaseLineAccountResolver.AccountName(stockCode);
                    previewLine.VatAccountCode = vatCode;
                    previewLine.VatAccountName = PurchaseLineAccountResolver.AccountName(vatCode);

                    // Amounts for the same code merge, e.g. lines of 100 and 50 on one code become
                    // a single debit of 150.
                    stockAccumulator[stockCode] = stockAccumulator.GetValueOrDefault(stockCode) + previewLine.NetAmount;
                    // Skipping zero VAT keeps a zero-amount VAT row out of the voucher.
                    if (previewLine.VatAmount != 0m)
                        vatAccumulator[vatCode] = vatAccumulator.GetValueOrDefault(vatCode) + previewLine.VatAmount;

                    totalNet += previewLine.NetAmount;
                    totalVat += previewLine.VatAmount;
                }
                preview.Lines.Add(previewLine);
            }

            // The return branch ignores both accumulators; it books the net to a fixed code and
            // regroups VAT by rate.
            if (isReturn)
            {
                var iadeNetToplam = decimal.Round(totalNet, 2);
                var iadeKdvToplam = decimal.Round(totalVat, 2);

                if (iadeNetToplam != 0m)
                {
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                    {
                        AccountCode = "610", AccountName = "Satıştan İadeler",
                        Debit = iadeNetToplam, Credit = 0m
                    });
                }

                // The StockAccountCode filter selects the same lines that fed totalVat. VAT is
                // rounded per rate and rows come out in ascending rate order.
                var iadeKdvGroups = preview.Lines.Where(x => x.VatAmount != 0m && !string.IsNullOrEmpty(x.StockAccountCode))
                    .GroupBy(x => x.VatRate)
                    .Select(g => new { Rate = g.Key, Vat = decimal.Round(g.Sum(x => x.VatAmount), 2) })
                    .Where(x => x.Vat != 0m).OrderBy(x => x.Rate);
                foreach (var k in iadeKdvGroups)
                {
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                    {
                        AccountCode = SpecialInvoiceTypes.SalesReturnVatAccount(k.Rate),
                        AccountName = $"%{k.Rate:0.##} Satıştan İade KDV",
                        Debit = k.Vat, Credit = 0m
                    });
                }

                // The credit is the rounded net plus the rounded VAT total, not the sum of the
                // per-rate rows above.
                var creditTotal = decimal.Round(iadeNetToplam + iadeKdvToplam, 2);
                if (creditTotal != 0m)
                {
                    // The partner code may be null here; the sub-account is resolved against the
                    // fixed base "120".
                    var cariSubCode = ResolveCariSubAccount(cariKod, "120");
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                    {
                        AccountCode = cariSubCode,
                        AccountName = string.IsNullOrWhiteSpace(cariAdi) ? "Alıcılar" : $"Alıcılar · {cariAdi}",
                        Debit = 0m, Credit = creditTotal
                    });
                }
            }
            else
            {
                // Sorting by code makes the row order independent of the order of the input lines.
                // Each sum is rounded to two places only here.
                foreach (var kv in stockAccumulator.OrderBy(k => k.Key))
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                        { AccountCode = kv.Key, AccountName = PurchaseLineAccountResolver.AccountName(kv.Key), Debit = decimal.Round(kv.Value, 2), Credit = 0m });
                foreach (var kv in vatAccumulator.OrderBy(k => k.Key))
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                        { AccountCode = kv.Key, AccountName = PurchaseLineAccountResolver.AccountName(kv.Key), Debit = decimal.Round(kv.Value, 2), Credit = 0m });

                // Net and VAT are unrounded running sums; rounding once here gives the single
                // balancing credit.
                var totalAmt = decimal.Round(totalNet + totalVat, 2);
                if (totalAmt != 0m)
                {
                    // A blank creditAccountCode falls back to "320"; otherwise the trimmed value
                    // is the base for the partner sub-account.
                    var baseCode = string.IsNullOrWhiteSpace(creditAccountCode) ? "320" : creditAccountCode.Trim();
                    var cariSubCode = ResolveCariSubAccount(cariKod, baseCode);
                    // The label depends only on whether the resolved code starts with "120".
                    var subLabel = cariSubCode.StartsWith("120") ? "Alıcılar" : "Satıcılar";
                    // Without a partner name, the resolver's name for the sub-account code is used
                    // instead of the label.
                    var cariNameUsed = string.IsNullOrWhiteSpace(cariAdi)
                        ? PurchaseLineAccountResolver.AccountName(cariSubCode)
                        : $"{subLabel} · {cariAdi}";
                    preview.VoucherRows.Add(new AccountingPreviewVoucherRow
                    {
                        AccountCode = cariSubCode, AccountName = cariNameUsed,
                        Debit = 0m, Credit = totalAmt
                    });
                }
            }

            // Totals are summed from the already-rounded rows, so they match what the voucher
            // shows.
            preview.TotalDebit = preview.VoucherRows.Sum(r => r.Debit);
            preview.TotalCredit = preview.VoucherRows.Sum(r => r.Credit);

            return preview;
        }
    }
}
