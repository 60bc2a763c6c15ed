/*
 * Copies opening balances from the source table DB_ERP_HESDEVIR into CYRIVIA accounts. All rows
 * are read into memory first and grouped by normalized account code, with hyphens turned into
 * dots, and their debit and credit columns are summed. Each total then overwrites OpeningDebit and
 * OpeningCredit on the Account with that code. If no account has the code and it starts with 120.
 * or 320., the business partner mapped in _valretorCodeToPartnerId is tried instead. Changes are
 * saved in batches and once more at the end, and the counts, warnings and errors are reported
 * through MigrationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR → CYRIVIA Migration Service
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    // ==================== HESAP AÇILIŞ BAKİYELERİ (DEVİR) ====================

    public async Task<MigrationResult> MigrateAccountOpeningBalancesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress, CancellationToken ct)
    {
        var result = new MigrationResult { Module = "Hesap Açılış Bakiyeleri", StartTime = DateTime.Now };

        try
        {
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            var query = "SELECT HD_HESNO, HD_BOR, HD_ALA, HD_TAR FROM DB_ERP_HESDEVIR ORDER BY HD_HESNO";
            await using var command = new SqlCommand(query, connection);
            await using var reader = await command.ExecuteReaderAsync(ct);

            // The reader is drained fully before grouping, because rows for one account may be
            // split across several source lines.
            var devirList = new List<ValretorAccountOpeningDto>();
            while (await reader.ReadAsync(ct))
            {
                devirList.Add(new ValretorAccountOpeningDto
                {
                    HD_HESNO = SafeGetString(reader, 0),
                    HD_BOR = SafeGetDecimal(reader, 1),
                    HD_ALA = SafeGetDecimal(reader, 2),
                    HD_TAR = SafeGetString(reader, 3)
                });
            }

            result.TotalRecords = devirList.Count;

            // An empty source table counts as a successful run, and no DbContext is opened.
            if (devirList.Count == 0)
            {
                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                return result;
            }

            // Her hesap için toplam BOR ve ALA hesapla (aynı hesabın birden fazla satırı olabilir)
            // Code Normalize: VALRETOR 120-42 → CYRIVIA 120.42
            var groupedData = devirList
                .GroupBy(o => NormalizeValretorCode(o.TrimmedHesno).Replace("-", "."))
                .Select(g => new { Code = g.Key, TotalDebit = g.Sum(x => x.HD_BOR), TotalCredit = g.Sum(x => x.HD_ALA) })
                .ToList();

            // One context tracks every loaded account until the batch and final saves write the
            // modified balances.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            foreach (var item in groupedData)
            {
                try
                {
                    // A source account number that normalizes to an empty or whitespace code
                    // cannot be matched, so it is counted as skipped.
                    if (string.IsNullOrWhiteSpace(item.Code))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Açılış bakiyesi güncelleniyor",
                        TotalRecords = groupedData.Count,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = item.Code
                    });

                    var account = await context.Set<Account>().FirstOrDefaultAsync(a => a.Code == item.Code, ct);

                    // Ana hesap bulunamadıysa ve cari hesap (120. veya 320.) ise — cari alt hesabı dene
                    if (account == null && (item.Code.StartsWith("120.") || item.Code.StartsWith("320.")))
                    {
                        // Reverses the normalization to look up the partner map by the source form
                        // of the code, so 120.42 becomes 120-42.
                        var customerCode = item.Code.Replace(".", "-"); // 120.42 → 120-42
                        // Partner ids of zero or below are treated as having no mapping.
                        if (_valretorCodeToPartnerId.TryGetValue(customerCode, out int partnerId) && partnerId > 0)
                        {
                            // Partner'dan AccountId al
                            var acctId = await context.Set<BusinessPartner>()
                                .Where(p => p.Id == partnerId && p.AccountId != null)
                                .Select(p => p.AccountId)
                                .FirstOrDefaultAsync(ct);

                            if (acctId.HasValue)
                            {
                                account = await context.Set<Account>()
                                    .FirstOrDefaultAsync(a => a.Id == acctId.Value, ct);
                            }
                        }
                    }

                    if (account == null)
                    {
                        result.SkippedCount++;
                        // Warnings and errors are each capped at 50 messages, but every miss or
                        // failure is still counted.
                        if (result.Warnings.Count < 50) result.Warnings.Add($"Hesap bulunamadı: {item.Code}");
                        continue;
                    }

                    // The totals replace any existing opening values rather than adding to them.
                    // For example, two rows for 120-42 with debits 100 and 50 set OpeningDebit to
                    // 150.
                    account.OpeningDebit = item.TotalDebit;
                    account.OpeningCredit = item.TotalCredit;
                    account.ModifiedDate = DateTime.UtcNow;

                    result.SuccessCount++;
                    // Flushes when successes plus skips reach a multiple of 200, for example 150
                    // successes and 50 skips. The check runs only right after a success.
                    if ((result.SuccessCount + result.SkippedCount) % 200 == 0) await context.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    if (result.Errors.Count < 50) result.Errors.Add($"Devir {item.Code}: {ex.Message}");
                    // Without SkipErrors the exception reaches the outer catch, so the final save
                    // is skipped and edits since the last batch save are not written.
                    if (!options.SkipErrors) throw;
                }
            }

            await context.SaveChangesAsync(ct);
            // With SkipErrors the run reports success even when some items failed. FailedCount
            // still shows how many failed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
