/*
 * Turns one sales invoice into one balanced ledger voucher inside a single database transaction.
 * It first skips drafts, cancelled invoices and invoices that already have a live voucher, then
 * finds or opens the invoice month's period. Next it converts amounts at the invoice rate and
 * builds a customer line, an optional deferred-VAT line, revenue lines split by product accounting
 * group and tax lines reduced by any withholding. If debits and credits match, it saves the
 * voucher, marks the invoice accounted and commits. Each outcome, including failures, is reported
 * through the returned result rather than thrown.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Satış faturasını basit yevmiye fişine çevirir.
///
/// Hesap kırılımı:
///   Normal satış:   Borç 120  /  Alacak 600 + KDV 391
///   İhraç kayıtlı:  Borç 120 + 192-001 (Tecil Edilen KDV)  /  Alacak 600
/// </summary>
public partial class AccountingPostingService : IAccountingPostingService
{
    public async Task<AccountingPostingResult> PostSalesInvoiceAsync(int invoiceId, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Every early return that skips CommitAsync leaves this transaction uncommitted, so
            // disposing it rolls back the period row that may have been saved.
            await using var dbTx = await context.Database.BeginTransactionAsync(ct);

            var inv = await context.SalesInvoices
                .Include(i => i.Details)
                    .ThenInclude(d => d.Tax)
                .FirstOrDefaultAsync(i => i.Id == invoiceId, ct);

            // Returns with only Error set and no voucher.
            if (inv == null) { result.Error = "Fatura bulunamadı."; return result; }
            // Drafts and cancelled invoices count as success with nothing posted, and IsAccounted
            // is left untouched.
            if (inv.Status == InvoiceStatus.Draft || inv.Status == InvoiceStatus.Cancelled)
            {
                result.Success = true;
                return result;
            }

            // A voucher from this source module for this invoice that is not in Iptal status
            // counts as already posted, whatever its lines are.
            var dup = await context.LedgerTransactions
                .AnyAsync(t => t.SourceModule == "Satış-Fatura"
                    && t.SourceDocumentId == inv.Id && t.Status != VoucherStatus.Iptal, ct);
            if (dup)
            {
                inv.IsAccounted = true; // eski/başarısız otomatik yollarda IsAccounted senkron kalabiliyordu
                await context.SaveChangesAsync(ct);
                await dbTx.CommitAsync(ct);
                result.Success = true;
                return result;
            }

            // The period comes from the invoice date, not today, so a late posting lands in the
            // invoice's own month.
            var year = inv.InvoiceDate.Year;
            var month = inv.InvoiceDate.Month;
            var period = await context.AccountingPeriods
                .FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
            if (period == null)
            {
                // An absent period is created open and saved at once so period.Id is known for the
                // voucher; EndDate is the last day of that month, for example 2024-02-29 for a
                // February start in 2024.
                var start = new DateTime(year, month, 1);
                period = new AccountingPeriod
                {
                    Code = $"{year}-{month:D2}", Name = $"{year}/{month:D2}",
                    Year = year, Month = month,
                    StartDate = start, EndDate = start.AddMonths(1).AddDays(-1),
                    Status = AccountingPeriodStatus.Open, CreatedDate = DateTime.UtcNow
                };
                context.AccountingPeriods.Add(period);
                await context.SaveChangesAsync(ct);
            }
            else if (period.Status != AccountingPeriodStatus.Open)
            {
                // An existing period that is not Open stops the posting, but a newly created one
                // is always open.
                result.Error = $"Dönem {period.Code} kapalı/kilitli — muhasebeleştirilemez.";
                return result;
            }

            var isReturn = inv.InvoiceTypeCode == "IADE";
            var subtotal = inv.Subtotal - inv.DiscountAmount;
            var isExport = inv.EInvoiceScenario == EInvoiceScenario.Exports;
            // Varsayılan para birimi (yoksa TRY) dışındaki faturalarda kur uygulanır, aksi halde oran 1.
            var tryCurrencyId = await context.Set<Currency>()
                .Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
            // If no currency is flagged default, the TRY row is used. If neither exists the id
            // stays 0, and any invoice with a nonzero currency and a positive rate is then
            // converted.
            if (tryCurrencyId == 0)
                tryCurrencyId = await context.Set<Currency>()
                    .Where(c => c.CurrencyCode == "TRY").Select(c => c.Id).FirstOrDefaultAsync(ct);
            // A rate of zero or less falls back to 1, so such an invoice is posted at its face
            // amounts.
            var fx = inv.CurrencyId != 0 && inv.CurrencyId != tryCurrencyId && inv.ExchangeRate > 0
                ? inv.ExchangeRate : 1m;
            // Each conversion rounds to two decimals, for example 100 at 35.1234 gives 3512.34.
            // Decimal Math.Round rounds midpoints to even.
            decimal ToTL(decimal amount) => Math.Round(amount * fx, 2);

            var cari = await context.BusinessPartners
                .Where(b => b.Id == inv.CustomerId)
                .Select(b => b.PartnerCode)
                .FirstOrDefaultAsync(ct);
            // The customer's partner code is resolved under account 120. A missing partner passes
            // null to ResolveCariSub.
            var cariCode = await ToPostableAsync(context, ResolveCariSub(cari, "120"), ct);
            var cariAccountId = await EnsureAccountAsync(context, cariCode, ct);

            // Lines with ProductId 0 or less are left out here, so they never match a group below
            // and fall to the default sales account.
            var prodIds = inv.Details.Where(d => d.ProductId > 0).Select(d => d.ProductId).Distinct().ToList();
            var prodGroup = (await context.Products
                .Where(p => prodIds.Contains(p.Id))
                .Select(p => new { p.Id, p.AccountingGroupId })
                .ToListAsync(ct))
                .ToDictionary(p => p.Id, p => p.AccountingGroupId);
            var groupSales = (await context.AccountingGroups
                .Where(g => g.SalesAccountCode != null)
                .Select(g => new { g.Id, g.SalesAccountCode })
                .ToListAsync(ct))
                .ToDictionary(g => g.Id, g => g.SalesAccountCode);

            // Stays in invoice currency because it is used only as a ratio denominator, where the
            // currency cancels out.
            var lineRevenue = inv.Details.Sum(d => d.LineTotal);
            // Revenue is keyed by the product group's sales account code when the product has a
            // group with one; otherwise it uses 601 for the export scenario or 600. Groups whose
            // lines net to zero are dropped.
            var revenueGroups = inv.Details
                .GroupBy(d => prodGroup.TryGetValue(d.ProductId, out var groupId) && groupId.HasValue
                        && groupSales.TryGetValue(groupId.Value, out var accountCode)
                    ? accountCode
                    : (isExport ? "601" : "600"))
                .Select(g => new { Code = g.Key, Net = g.Sum(d => d.LineTotal) })
                .Where(x => x.Net != 0)
                .ToList();

            var isIhracKayitli = SpecialInvoiceTypes.IsIhracKayitli(inv.InvoiceTypeCode);
            var isTevkifat = SpecialInvoiceTypes.IsTevkifat(inv.InvoiceTypeCode);
            // Tax is grouped per tax definition's sales account, and each group is converted to TL
            // separately. Groups whose converted total is zero or negative are dropped.
            var taxGroups = inv.Details
                .Where(d => d.TaxAmount != 0)
                .GroupBy(d => d.Tax?.SalesTaxAccountCode ?? "___BOS")
                .Select(g => new { Code = g.Key, Tax = ToTL(g.Sum(d => d.TaxAmount)) })
                .Where(x => x.Tax > 0)
                .ToList();
            // Invoice-level tax is used only when no line carries positive tax, so tax is never
            // counted twice.
            var lineTax = taxGroups.Count == 0 && inv.TaxAmount > 0
                ? ToTL(inv.TaxAmount) : 0m;
            var invTotalTL = ToTL(inv.TotalAmount);
            // At rate 1 the net is Subtotal minus discount. Otherwise it is the converted total
            // less converted tax, so rounding differences end up in revenue.
            var totalTL = fx == 1m
                ? subtotal
                : invTotalTL - taxGroups.Sum(x => x.Tax) - lineTax;
            // For export-registered invoices all computed VAT goes to the deferred line, and the
            // customer is charged only the rest.
            var ihracKdvTL = isIhracKayitli
                ? taxGroups.Sum(x => x.Tax) + lineTax : 0m;
            var tevkifatKesintisiTL = isTevkifat
                ? SpecialInvoiceTypes.WithheldTax(taxGroups.Sum(x => x.Tax) + lineTax, inv.WithholdingTaxRate ?? 0)
                : 0m;
            // Example: a total of 1180 with VAT 180 charges the customer 1000 when
            // export-registered. With tevkifat and 90 withheld, the customer is charged 1090.
            var debtTL = isIhracKayitli ? invTotalTL - ihracKdvTL
                : invTotalTL - tevkifatKesintisiTL;

            // For a return, every side flips: the customer is credited and the revenue and tax
            // accounts are debited.
            var lines = new List<LedgerTransactionLine>
            {
                new LedgerTransactionLine
                {
                    LineNumber = 1,
                    AccountId = cariAccountId,
                    DebitAmount = isReturn ? 0 : debtTL,
                    CreditAmount = isReturn ? debtTL : 0,
                    Description = isReturn
                        ? "Alıcılar (iade)"
                        : "Alıcılar",
                    CreatedDate = DateTime.UtcNow
                }
            };
            var nextLineNo = 2;

            // İhraç kayıtlı: KDV Tecil Edilen KDV (192-001) hesabına yazılır.
            if (isIhracKayitli && ihracKdvTL > 0)
            {
                var tecilCode = "192-001";
                lines.Add(new LedgerTransactionLine
                {
                    LineNumber = nextLineNo++,
                    AccountId = await EnsureAccountAsync(context, tecilCode, ct),
                    DebitAmount = isReturn ? 0 : ihracKdvTL,
                    CreditAmount = isReturn ? ihracKdvTL : 0,
                    Description = isReturn ? "Tecil Edilen KDV (iade)" : "Tecil Edilen KDV (ihraç kayıtlı)",
                    CreatedDate = DateTime.UtcNow
                });
            }

            // Gelir — iade: 610 Satıştan İadeler hesabına borç.
            if (isReturn)
            {
                // Returns always post to 610 as one line and ignore the revenue groups.
                if (totalTL != 0)
                {
                    var iadeCode = await ToPostableAsync(context, "610", ct);
                    lines.Add(new LedgerTransactionLine
                    {
                        LineNumber = nextLineNo++,
                        AccountId = await EnsureAccountAsync(context, iadeCode, ct),
                        DebitAmount = totalTL,
                        CreditAmount = 0,
                        Description = "Satıştan İadeler",
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }
            else if (revenueGroups.Count == 0 || lineRevenue == 0)
            {
                // Handles invoices with no usable groups or zero line revenue by posting one line,
                // which also keeps the ratio below from dividing by zero.
                var salesCode = await ToPostableAsync(context, isExport ? "601" : "600", ct);
                lines.Add(new LedgerTransactionLine
                {
                    LineNumber = nextLineNo++,
                    AccountId = await EnsureAccountAsync(context, salesCode, ct),
                    DebitAmount = 0,
                    CreditAmount = totalTL,
                    Description = $"Satışlar ({salesCode})",
                    CreatedDate = DateTime.UtcNow
                });
            }
            else
            {
                // Each group but the last gets a rounded share, and the last takes what remains,
                // so the credits add up to exactly totalTL. Example: totalTL 100 with nets 1 and 2
                // gives 33.33 and 66.67.
                var allocated = 0m;
                for (var gi = 0; gi < revenueGroups.Count; gi++)
                {
                    var gx = revenueGroups[gi];
                    var amt = gi == revenueGroups.Count - 1
                        ? totalTL - allocated
                        : Math.Round(totalTL * gx.Net / lineRevenue, 2);
                    allocated += amt;
                    var salesCode = await ToPostableAsync(context, gx.Code, ct);
                    lines.Add(new LedgerTransactionLine
                    {
                        LineNumber = nextLineNo++,
                        AccountId = await EnsureAccountAsync(context, salesCode, ct),
                        DebitAmount = 0,
                        CreditAmount = amt,
                        Description = $"Satışlar ({salesCode})",
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }

            // KDV: tevkifat kesintisi vergi gruplarına oranla dağıtılıp düşülür.
            var lineTaxTotal = taxGroups.Sum(x => x.Tax) + lineTax;
            if (taxGroups.Count > 0)
            {
                var taxAllocated = 0m;
                for (var gi = 0; gi < taxGroups.Count; gi++)
                {
                    var gx = taxGroups[gi];
                    // Withholding is shared out the same way. Example: 10 withheld over tax groups
                    // 18 and 2 gives 9 and 1, so the lines post 9 and 1.
                    var withheld = tevkifatKesintisiTL == 0 ? 0 :
                        gi == taxGroups.Count - 1
                            ? tevkifatKesintisiTL - taxAllocated
                            : Math.Round(tevkifatKesintisiTL * gx.Tax / lineTaxTotal, 2);
                    taxAllocated += withheld;
                    var remainder = gx.Tax - withheld;
                    // A group whose tax is fully withheld writes no line.
                    if (remainder != 0)
                    {
                        lines.Add(new LedgerTransactionLine
                        {
                            LineNumber = nextLineNo++,
                            AccountId = await EnsureAccountAsync(context, gx.Code, ct),
                            DebitAmount = isReturn ? remainder : 0,
                            CreditAmount = isReturn ? 0 : remainder,
                            Description = isReturn
                                ? $"İade KDV ({gx.Code})"
                                : $"Hesaplanan KDV ({gx.Code})",
                            CreatedDate = DateTime.UtcNow
                        });
                    }
                }
            }
            else if (lineTax > 0)
            {
                // Satırlarda KDV kırılımı yoksa fatura KDV'si tek satırda yazılır.
                var fark = lineTax - tevkifatKesintisiTL;
                if (fark != 0)
                {
                    // Returns go to 191-053 and withholding sales to 391-011 after
                    // ToPostableAsync. The plain case uses 391 as it stands.
                    var kdvCode = isReturn
                        ? await ToPostableAsync(context, "191-053", ct)
                        : isTevkifat ? await ToPostableAsync(context, "391-011", ct) : "391";
                    lines.Add(new LedgerTransactionLine
                    {
                        LineNumber = nextLineNo++,
                        AccountId = await EnsureAccountAsync(context, kdvCode, ct),
                        DebitAmount = isReturn ? fark : 0,
                        CreditAmount = isReturn ? 0 : fark,
                        Description = isReturn ? "İade KDV" : "Hesaplanan KDV",
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }

            var totalDebit = lines.Sum(l => l.DebitAmount);
            var totalCredit = lines.Sum(l => l.CreditAmount);
            // The difference is rounded to two decimals before the check. An unbalanced voucher
            // returns an error, and the uncommitted transaction is then discarded.
            if (Math.Round(totalDebit - totalCredit, 2) != 0)
            {
                result.Error = $"Dengesiz fiş: B {totalDebit:N2} ≠ A {totalCredit:N2}";
                return result;
            }

            // The voucher number is drawn from the invoice's year and month, matching the period
            // chosen above.
            var voucher = new LedgerTransaction
            {
                VoucherNumber = await NextVoucherNoAsync(context, year, month, ct),
                PeriodId = period.Id,
                TransactionDate = inv.InvoiceDate,
                VoucherType = Domain.Entities.Accounting.VoucherType.SatisFaturasi,
                Status = VoucherStatus.Devreden,
                Description = isReturn
                    ? $"Satış İade Faturası {inv.InvoiceNumber}"
                    : $"Satış Faturası {inv.InvoiceNumber}",
                SourceModule = "Satış-Fatura",
                SourceDocumentId = inv.Id,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                PostedDate = DateTime.UtcNow,
                PostedBy = userId,
                CreatedDate = DateTime.UtcNow
            };
            // IsAccounted is set on the tracked invoice so it is saved together with the voucher.
            foreach (var l in lines) voucher.Lines.Add(l);
            context.LedgerTransactions.Add(voucher);
            inv.IsAccounted = true;

            // Called before SaveChangesAsync, so anything it adds to the context is saved in the
            // same transaction.
            Services.SystemAdmin.IslemGunluguExtensions.Denetle(context,
                "Muhasebe", "Post", "Satış-Fatura", inv.Id,
                $"{(isReturn ? "Satış iade faturası muhasebeleştirildi: " : "Satış faturası muhasebeleştirildi: ")}{inv.InvoiceNumber} → fiş {voucher.VoucherNumber} ({totalDebit:N2} TL)",
                voucher.VoucherNumber);

            // The voucher, its lines and the invoice flag are written in one SaveChanges and
            // become visible only on commit.
            await context.SaveChangesAsync(ct);
            await dbTx.CommitAsync(ct);
            result.Success = true;
            result.InvoiceCount = 1;
            result.TotalDebit = totalDebit;
            result.TotalCredit = totalCredit;
            result.PeriodId = period.Id;
            return result;
        }
        catch (DbUpdateException dbex) when (IsUniqueViolation(dbex))
        {
            // Eşzamanlı post yarışı — ikincisi sessizce başarılı sayılır.
            result.Success = true;
            // In this case the result carries no totals or PeriodId, only Success.
            return result;
        }
        catch (Exception ex)
        {
            // Any other failure leaves the transaction uncommitted and reports just the exception
            // message.
            result.Error = ex.Message;
            return result;
        }
    }
}
