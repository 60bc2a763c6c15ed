/*
 * Moves the legacy system's carry-forward balances into the new ledger as one posted closing
 * voucher numbered "DEVIR-2024" and dated the last day of 2024. The run first syncs ledger
 * accounts and ensures the first period of 2025 exists. It then deletes any earlier voucher with
 * that number, sums the SQL Server balance rows per normalized account code, and matches the codes
 * to active ledger accounts. The voucher header is saved before its lines, and the lines are saved
 * in batches of 100. All outcomes go into the returned MigrationResult, and exceptions are caught
 * instead of rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService
{
    /// <summary>
    /// VALRETOR2013 açılış bakiyelerini (DB_ERP_HESDEVIR) yeni DB'ye açılış fişi (LedgerTransaction) olarak aktarır.
    /// Açılış tarihi: 2024-12-31, VoucherNumber: "DEVIR-2024", VoucherType: Kapanis
    /// </summary>
    public async Task<MigrationResult> MigrateOpeningBalanceLedgerTransactionAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the CreatedDate values on the saved records
        // use UTC.
        var result = new MigrationResult
        {
            Module = "Açılış Bakiye Fişi (Defteri Kebir)",
            StartTime = DateTime.Now
        };

        try
        {
            var connectionString = settings.GetConnectionString();

            // 0) LedgerAccount senkronizasyonu: Account tablosundaki yeni hesapları LedgerAccount'a ekle
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "LedgerAccount senkronize ediliyor..."
            });
            await SyncLedgerAccountsFromAccountsAsync(ct);

            // 1) 2025-01 dönemini oluştur/doğrula (PeriodId zorunlu FK)
            await EnsureAccountingPeriodsExistAsync(2025, 1, ct);

            // This single context handles the deletion, the lookups, the header and every line
            // batch below.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 2) Mevcut açılış fişi varsa sil (Idempotent)
            var existing = await context.LedgerTransactions
                .Where(t => t.VoucherNumber == "DEVIR-2024")
                .ToListAsync(ct);
            // Removing earlier vouchers with the same number makes a rerun replace the opening
            // voucher instead of adding a second one. The removal is saved at once, before
            // anything new is added.
            if (existing.Count > 0)
            {
                context.LedgerTransactions.RemoveRange(existing);
                await context.SaveChangesAsync(ct);
                result.Warnings.Add($"Mevcut açılış fişi silindi: {existing.Count} kayıt");
            }

            // 3) VALRETOR'dan bakiyeleri oku
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "Devir bakiyeleri okunuyor..."
            });

            // Keys compare case-insensitively, so codes differing only in letter case share one
            // entry. Repeated codes are summed: rows for one code with debits 100 and 50 give
            // (150, 0).
            var balances = new Dictionary<string, (decimal Borc, decimal Alacak)>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(ct);
                // ISNULL turns missing amounts into 0. The ORDER BY does not set the line order,
                // because the balances are sorted again before lines are built.
                const string sql = @"
SELECT RTRIM(HD_HESNO) AS HD_HESNO, ISNULL(HD_BOR,0) AS HD_BOR, ISNULL(HD_ALA,0) AS HD_ALA
FROM DB_ERP_HESDEVIR
ORDER BY HD_HESNO";

                using var cmd = new SqlCommand(sql, conn);
                using var reader = await cmd.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    var hesredno = NormalizeValretorCode(SafeGetString(reader, 0).Trim());
                    var b = SafeGetDecimal(reader, 1);
                    var a = SafeGetDecimal(reader, 2);

                    // Rows whose normalized code is blank are skipped and appear nowhere in the
                    // result.
                    if (!string.IsNullOrWhiteSpace(hesredno))
                    {
                        if (balances.ContainsKey(hesredno))
                            balances[hesredno] = (balances[hesredno].Borc + b, balances[hesredno].Alacak + a);
                        else
                            balances[hesredno] = (b, a);
                    }
                }
            }

            // TotalRecords counts distinct account codes, not source rows.
            result.TotalRecords = balances.Count;
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = $"{balances.Count} hesap bakiyesi okundu",
                TotalRecords = balances.Count
            });

            // 4) LedgerAccount lookup
            var accountLookup = await context.LedgerAccounts
                .Where(la => la.IsActive)
                .Select(la => new { la.Id, la.AccountCode })
                .ToListAsync(ct);
            // ToDictionary throws if two active accounts have the same trimmed code ignoring case.
            // The outer catch then reports that as a general error.
            var accountLookup2 = accountLookup.ToDictionary(a => a.AccountCode.Trim(), a => a.Id, StringComparer.OrdinalIgnoreCase);

            // 5) 2025-01 dönemini al (PeriodId zorunlu FK)
            var period = await context.AccountingPeriods
                .FirstOrDefaultAsync(p => p.Year == 2025 && p.Month == 1, ct);
            // An earlier failure in creating the period surfaces here as a failed result, with no
            // voucher written.
            if (period is null)
            {
                result.Errors.Add("2025-01 dönemi bulunamadı! EnsureAccountingPeriodsExistAsync başarısız olmuş olabilir.");
                result.IsSuccess = false;
                result.EndTime = DateTime.Now;
                return result;
            }

            // Sıfır olmayan ve eşleşen bakiyeler (hesap koduna göre sıralı)
            var nonZeroBalances = balances
                .Where(b => b.Value.Borc != 0 || b.Value.Alacak != 0)
                .Where(b => accountLookup2.ContainsKey(b.Key))
                .OrderBy(b => b.Key)
                .ToList();

            // Eşleşmeyen hesapları logla
            var missingHesaplar = balances.Keys
                .Where(k => !accountLookup2.ContainsKey(k))
                .Take(50)
                .ToList();
            // This list is built from all read codes, so unmatched accounts with zero balances are
            // reported too.
            foreach (var h in missingHesaplar)
                result.Warnings.Add($"LedgerAccount bulunamadı: {h} (Borç: {balances[h].Borc:N2}, Alacak: {balances[h].Alacak:N2})");
            // The trailing note also appears when exactly 50 codes are unmatched.
            if (missingHesaplar.Count == 50)
                result.Warnings.Add("...ve daha fazla eşleşmeyen hesap (ilk 50 gösterildi)");

            // The old voucher has already been deleted at this point, so a run with nothing to
            // post leaves no opening voucher at all.
            if (nonZeroBalances.Count == 0)
            {
                result.Warnings.Add("Sıfır olmayan ve eşleşen bakiye bulunamadı.");
                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                return result;
            }

            // 6) Toplam borç/alacak hesapla
            var totalDebit = nonZeroBalances.Sum(b => b.Value.Borc);
            // Both totals cover only matched, non-zero accounts, so unmatched balances are left
            // out of the header totals and the balance check.
            var totalCredit = nonZeroBalances.Sum(b => b.Value.Alacak);

            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = $"Açılış fişi oluşturuluyor ({nonZeroBalances.Count} satır)...",
                TotalRecords = nonZeroBalances.Count
            });

            // 7) Açılış fişi (header) oluştur
            var ledgerTx = new LedgerTransaction
            {
                VoucherNumber = "DEVIR-2024",
                TransactionDate = new DateTime(2024, 12, 31),
                VoucherType = VoucherType.Closing,
                Status = VoucherStatus.Posted,
                PeriodId = period.Id,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                Description = "VALRETOR2013 Devir Bakiyeleri (2024 Kapanış)",
                Reference = "DEVIR-2024",
                SourceModule = "VALRETOR2013",
                PostedDate = new DateTime(2024, 12, 31),
                CreatedDate = DateTime.UtcNow,
                IsActive = true
            };
            // The header is saved on its own first, so that ledgerTx.Id can be copied into each
            // line's TransactionId.
            context.LedgerTransactions.Add(ledgerTx);
            await context.SaveChangesAsync(ct);

            // 8) Satırları ekle
            int lineNo = 0;
            // Lines follow the sorted code order, and LineNumber starts at 1.
            foreach (var (hesredno, (borc, alacak)) in nonZeroBalances)
            {
                lineNo++;
                var line = new LedgerTransactionLine
                {
                    TransactionId = ledgerTx.Id,
                    LineNumber = lineNo,
                    AccountId = accountLookup2[hesredno],
                    DebitAmount = borc,
                    CreditAmount = alacak,
                    Description = $"Devir: {hesredno}",
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.LedgerTransactionLines.Add(line);

                // Batch: 100 satırda bir save
                if (lineNo % 100 == 0)
                {
                    // This saves pending lines after every 100th line. With 250 lines, saves
                    // happen at 100 and 200, and the final save after the loop writes the last 50.
                    await context.SaveChangesAsync(ct);
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Açılış fişi satırları yazılıyor",
                        TotalRecords = nonZeroBalances.Count,
                        ProcessedRecords = lineNo
                    });
                }
            }

            // Son batch
            await context.SaveChangesAsync(ct);

            // SuccessCount counts the one voucher, not its lines. The summary is added to
            // Warnings, because the result has no separate field for it.
            result.SuccessCount = 1; // Tek fiş oluşturuldu
            result.Warnings.Add($"Açılış fişi oluşturuldu: {nonZeroBalances.Count} satır, Borç: {totalDebit:N2}, Alacak: {totalCredit:N2}");

            // Borç-Alacak dengesi kontrolü
            if (Math.Abs(totalDebit - totalCredit) > 0.01m)
                result.Warnings.Add($"UYARI: Borç-Alacak farkı: {Math.Abs(totalDebit - totalCredit):N2} (çift taraflı muhasebe dengesi sağlanmalı)");

            // A debit–credit difference above 0.01 only adds a warning: the voucher stays posted
            // and the run still counts as successful.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // Only the outer message and one level of inner message are kept. The deletion, the
            // header and each line batch were saved separately, so work saved before the exception
            // remains in the database.
            result.Errors.Add($"Genel hata: {ex.Message}");
            if (ex.InnerException != null)
                result.Errors.Add($"İç hata: {ex.InnerException.Message}");
            result.IsSuccess = false;
        }

        // Both the success path and the caught-failure path end here. The early returns above set
        // EndTime themselves.
        result.EndTime = DateTime.Now;
        return result;
    }
}
