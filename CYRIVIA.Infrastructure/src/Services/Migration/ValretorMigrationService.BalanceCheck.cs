/*
 * Checks migrated partner balances by reading per-account debit and credit totals straight from
 * Valretor's DB_CARHAR table and setting them against CYRIVIA's records. Only accounts whose codes
 * start with 120 or 320 are read. CYRIVIA business partners are loaded once into a
 * case-insensitive lookup keyed by several spellings of each code, and each Valretor account is
 * then matched through that lookup. Each match gets its CYRIVIA totals from ledger transactions,
 * or from invoices and payment receipts when the ledger has nothing. The rows are counted as
 * matches or mismatches and sorted by size of difference. Progress is reported at the start, after
 * loading, and every 100 accounts.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

// Migration service for Valretor-to-CYRIVIA ERP data transfer.
public partial class ValretorMigrationService : IValretorMigrationService
{
    // Compares Valretor partner balances with CYRIVIA partner balances.
    public async Task<MigrationBalanceVerificationResult> VerifyBalancesAsync(
        MigrationSettings settings,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // VerifiedAt uses local time, not UTC.
        var result = new MigrationBalanceVerificationResult
        {
            VerifiedAt = DateTime.Now
        };

        // The catch takes every exception, including the OperationCanceledException raised on
        // cancellation, so the method returns a result with ErrorMessage set instead of throwing.
        try
        {
            // 1. VALRETOR bakiyelerini doğrudan SQL üzerinden oku (hızlı toplama)
            progress?.Report(new MigrationProgress
            {
                Module = "Bakiye Doğrulama",
                CurrentOperation = "VALRETOR DB_CARHAR toplamları okunuyor..."
            });

            // The key is the trimmed Valretor account code. The comparer ignores case, so codes
            // differing only by letter case merge, and the last row read wins.
            var valretorBalanceMap = new Dictionary<string, (decimal Borc, decimal Alacak)>(StringComparer.OrdinalIgnoreCase);

            // The Valretor connection is disposed at the end of this block, before any CYRIVIA
            // context is created, so the two databases are never open together here.
            using (var conn = new SqlConnection(settings.GetConnectionString()))
            {
                await conn.OpenAsync(ct);

                // Rows with neither a positive debit nor a positive credit are dropped before
                // summing. Grouping on the right-trimmed code merges codes that differ only by
                // trailing spaces: rows '120.01 ' with CH_BOR 100 and '120.01' with CH_BOR 50
                // yield one group with TotalBorc 150.
                var sql = @"SELECT RTRIM(CH_CHNO) AS CH_CHNO,
                                   SUM(CH_BOR) AS TotalBorc,
                                   SUM(CH_ALA) AS TotalAlacak
                            FROM DB_CARHAR
                            WHERE (CH_BOR > 0 OR CH_ALA > 0)
                              AND (CH_CHNO LIKE '120%' OR CH_CHNO LIKE '320%')
                            GROUP BY RTRIM(CH_CHNO)";

                using (var cmd = new SqlCommand(sql, conn))
                {
                    // The timeout is in seconds, so the aggregate may run up to three minutes
                    // before the reader throws.
                    cmd.CommandTimeout = 180;
                    using (var reader = await cmd.ExecuteReaderAsync(ct))
                    {
                        while (await reader.ReadAsync(ct))
                        {
                            // A null code becomes empty and is skipped by the check below; a SUM
                            // over all-null values comes back as DBNull and is read as zero.
                            var code = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim();
                            var borc = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            var alacak = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                            if (!string.IsNullOrWhiteSpace(code))
                            {
                                valretorBalanceMap[code] = (borc, alacak);
                            }
                        }
                    }
                }
            }

            // TotalRecords is the number of distinct Valretor accounts, which is also the number
            // of result rows produced below.
            progress?.Report(new MigrationProgress
            {
                Module = "Bakiye Doğrulama",
                CurrentOperation = "CYRIVIA verileri okunuyor...",
                TotalRecords = valretorBalanceMap.Count
            });

            // 2. CYRIVIA'deki mevcut cari hesapları oku (AsNoTracking yüksek hız)
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            
            // Partners whose code contains a colon are left out of matching entirely. Only four
            // columns are projected, and the data is read-only.
            var cyriviaPartners = await context.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new {
                    p.Id,
                    p.PartnerCode,
                    p.CompanyName,
                    p.PartnerType
                })
                .AsNoTracking()
                .ToListAsync(ct);

            // Each partner is indexed under its raw code plus up to two rewritten forms, so Valretor
            // codes can match whichever separator style the partner code was stored in. The
            // comparer ignores case.
            var cyriviaLookup = new Dictionary<string, (int Id, string Name, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in cyriviaPartners)
            {
                // A partner with a null or blank code gets no lookup entry and can never be
                // matched.
                var rawCode = p.PartnerCode?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(rawCode))
                {
                    var val = (p.Id, p.CompanyName ?? "", p.PartnerType);
                    // TryAdd keeps the first partner stored under a key. If two partners share a
                    // code, or one partner's rewritten form equals another's code, the one the
                    // query returned first wins.
                    cyriviaLookup.TryAdd(rawCode, val);
                    
                    // Normalize kodunu da ekle (320.02.005 ile 320-02-005 eşleşmesi için)
                    var normalized = NormalizeValretorCode(rawCode);
                    if (normalized != rawCode)
                    {
                        cyriviaLookup.TryAdd(normalized, val);
                    }
                    
                    // Tersini de dene (DB'de 320.02.005, Valretor'da 320-02-005 ise)
                    var reverse = rawCode.Replace("-", ".");
                    // The dotted form replaces every dash with a dot, so '320-02-005' is also
                    // stored as '320.02.005'.
                    if (reverse != rawCode)
                    {
                        cyriviaLookup.TryAdd(reverse, val);
                    }
                }
            }

            // 3. Compare Valretor balances with CYRIVIA balances
            int processedCount = 0;
            // Every Valretor account produces a result row. Accounts without a CYRIVIA match keep
            // zero CYRIVIA totals and are counted by IsMatch like any other.
            foreach (var kvp in valretorBalanceMap)
            {
                // With 250 accounts, progress is reported at 100 and 200 only; the final partial
                // batch is not reported.
                processedCount++;
                if (processedCount % 100 == 0)
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = "Bakiye Doğrulama",
                        CurrentOperation = "Karşılaştırılıyor...",
                        TotalRecords = valretorBalanceMap.Count,
                        ProcessedRecords = processedCount
                    });
                }
                // Cancellation is checked once per account and is turned into ErrorMessage by the
                // outer catch.
                ct.ThrowIfCancellationRequested();

                var valretorCode = kvp.Key;
                var normalizedCode = NormalizeValretorCode(valretorCode);

                var verification = new PartnerBalanceVerification
                {
                    ValretorCode = valretorCode,
                    ValretorTotalDebit = kvp.Value.Borc,
                    ValretorTotalCredit = kvp.Value.Alacak
                };

                // mapKey stays null when no spelling matched, and the row then keeps its zero
                // CYRIVIA totals.
                int? mapKey = null;
                // Lookups run from the exact Valretor code to the normalized form to the dotted form.
                // The first hit wins, so an exact match always takes priority over a rewritten
                // one.
                if (cyriviaLookup.TryGetValue(valretorCode, out var p1))
                {
                    mapKey = p1.Id;
                    verification.CyriviaPartnerId = p1.Id;
                    verification.PartnerName = p1.Name;
                }
                else if (cyriviaLookup.TryGetValue(normalizedCode, out var p2))
                {
                    mapKey = p2.Id;
                    verification.CyriviaPartnerId = p2.Id;
                    verification.PartnerName = p2.Name;
                }
                else if (cyriviaLookup.TryGetValue(valretorCode.Replace("-", "."), out var p3))
                {
                    mapKey = p3.Id;
                    verification.CyriviaPartnerId = p3.Id;
                    verification.PartnerName = p3.Name;
                }

                if (mapKey != null)
                {
                    var pid = mapKey.Value;
                    // Codes starting with 320 are treated as suppliers. Every other code, which
                    // given the SQL filter means 120, is treated as a customer, and this sets both
                    // the account type and which id column is filtered.
                    var isCustomer = !valretorCode.TrimStart().StartsWith("320");
                    var accountType = isCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier;

                    // These are two separate database sums over the same filter: active
                    // transactions of the matching account type whose CustomerId or SupplierId
                    // equals the partner. No rows gives a null sum, which becomes zero.
                    var cyriviaTotalDebit = await context.CurrentAccountTransactions
                        .AsNoTracking()
                        .Where(t => (t.AccountType == accountType &&
                                     ((isCustomer && t.CustomerId == (int?)pid) || (!isCustomer && t.SupplierId == (int?)pid))) &&
                                    t.IsActive)
                        .SumAsync(t => (decimal?)t.DebitAmount, ct) ?? 0m;

                    var cyriviaTotalCredit = await context.CurrentAccountTransactions
                        .AsNoTracking()
                        .Where(t => (t.AccountType == accountType &&
                                     ((isCustomer && t.CustomerId == (int?)pid) || (!isCustomer && t.SupplierId == (int?)pid))) &&
                                    t.IsActive)
                        .SumAsync(t => (decimal?)t.CreditAmount, ct) ?? 0m;

                    // Fatura ve Tahsilat(PaymentReceipt) üzerinden bakiye hesaplaması
                    decimal invoiceBalance = 0m;
                    // For suppliers the invoice and return sums are never queried and stay zero.
                    decimal returnBalance = 0m;
                    decimal paymentBalance = 0m;

                    if (isCustomer)
                    {
                        // Sales invoices that are not cancelled are split by type code. Those not
                        // typed IADE go to invoiceBalance, and those typed IADE go to
                        // returnBalance.
                        invoiceBalance = await context.SalesInvoices
                            .AsNoTracking()
                            .Where(si => si.CustomerId == (int?)pid && si.Status != Domain.Enums.InvoiceStatus.Cancelled && si.InvoiceTypeCode != "IADE")
                            .SumAsync(si => (decimal?)si.TotalAmount, ct) ?? 0m;

                        returnBalance = await context.SalesInvoices
                            .AsNoTracking()
                            .Where(si => si.CustomerId == (int?)pid && si.Status != Domain.Enums.InvoiceStatus.Cancelled && si.InvoiceTypeCode == "IADE")
                            .SumAsync(si => (decimal?)si.TotalAmount, ct) ?? 0m;
                    }

                    // Both branches select Collection receipts and differ only in whether
                    // CustomerId or SupplierId is compared. Only active, non-cancelled receipts
                    // count.
                    paymentBalance = await context.Set<PaymentReceipt>()
                        .AsNoTracking()
                        .Where(pr => pr.IsActive && pr.Status != Domain.Enums.ReceiptStatus.Cancelled && 
                                     ((isCustomer && pr.CustomerId == (int?)pid && pr.ReceiptType == Domain.Enums.PaymentReceiptType.Collection) ||
                                      (!isCustomer && pr.SupplierId == (int?)pid && pr.ReceiptType == Domain.Enums.PaymentReceiptType.Collection)))
                        .SumAsync(pr => (decimal?)pr.Amount, ct) ?? 0m;

                    // These are the PaymentSpending receipts under the same active and
                    // non-cancelled rule. All of these fallback sums are queried even when the
                    // ledger totals end up being used.
                    var paymentSpent = await context.Set<PaymentReceipt>()
                        .AsNoTracking()
                        .Where(pr => pr.IsActive && pr.Status != Domain.Enums.ReceiptStatus.Cancelled && 
                                     ((isCustomer && pr.CustomerId == (int?)pid && pr.ReceiptType == Domain.Enums.PaymentReceiptType.PaymentSpending) ||
                                      (!isCustomer && pr.SupplierId == (int?)pid && pr.ReceiptType == Domain.Enums.PaymentReceiptType.PaymentSpending)))
                        .SumAsync(pr => (decimal?)pr.Amount, ct) ?? 0m;

                    // Ledger totals win whenever either is positive. Otherwise the fallback
                    // applies: with invoices 1000, collections 200, returns 50 and spendings 0,
                    // the debit is 1200 and the credit is 50.
                    if (cyriviaTotalDebit > 0 || cyriviaTotalCredit > 0)
                    {
                        verification.CyriviaTotalDebit = cyriviaTotalDebit;
                        verification.CyriviaTotalCredit = cyriviaTotalCredit;
                    }
                    else
                    {
                        verification.CyriviaTotalDebit = invoiceBalance + paymentBalance;
                        verification.CyriviaTotalCredit = returnBalance + paymentSpent;
                    }
                }

                // IsMatch, DebitDiff and CreditDiff come from PartnerBalanceVerification. Only
                // mismatched rows add the absolute values of their differences to the running
                // totals.
                result.Items.Add(verification);
                result.TotalPartners++;
                if (verification.IsMatch)
                    result.MatchCount++;
                else
                {
                    result.MismatchCount++;
                    result.TotalDebitDiff += Math.Abs(verification.DebitDiff);
                    result.TotalCreditDiff += Math.Abs(verification.CreditDiff);
                }
            }

            // The list is replaced by a copy ordered from the largest absolute BalanceDiff down.
            // If an exception occurred earlier, this step is skipped and the rows stay in lookup
            // order.
            result.Items = result.Items
                .OrderByDescending(i => Math.Abs(i.BalanceDiff))
                .ToList();
        }
        catch (Exception ex)
        {
            // Only the message is kept. Rows and counts gathered before the failure remain in the
            // result.
            result.ErrorMessage = ex.Message;
        }

        return result;
    }
}
