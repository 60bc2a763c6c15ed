/*
 * Migrates current-account opening balances from the legacy DB_CARIDEVIR table into CYRIVIA
 * transaction and balance records. It first builds a case-insensitive lookup from code to partner,
 * using business partners plus the entries in _valretorCodeToPartnerId. It then reads every legacy
 * row into memory over a plain SqlConnection. Each row is filtered and matched to a partner, then
 * becomes one OPENING_BALANCE transaction keyed DVR-{code} plus a new or overwritten balance row,
 * all on one write context saved every 200 successes and once at the end. Row failures are counted
 * and either kept going or rethrown depending on options.SkipErrors, and an outer catch turns
 * anything that escapes into a failed result.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    public async Task<MigrationResult> MigrateCurrentAccountOpeningsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Cari Hesap Açılışları", StartTime = DateTime.Now };

        try
        {
            await EnsureValretorCodeBridgeAsync(settings, ct);
            var connectionString = settings.GetConnectionString();

            // İş ortaklarını CYRIVIA'den DB_CARIDEVIR kodlarıyla eşleştir.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Partner codes containing a colon are left out of matching entirely. Only Id, code
            // and type are projected, untracked, because this context is used just for reading.
            var partners = await context.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .AsNoTracking()
                .ToListAsync(ct);

            // OrdinalIgnoreCase lets codes differing only by letter case resolve to the same
            // partner. TryAdd keeps the first partner registered under a key, so a clashing later
            // partner is silently not added under that form.
            var partnerLookup = new Dictionary<string, (int Id, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in partners)
            {
                // Each partner is registered under its trimmed code, its NormalizeValretorCode form
                // and a hyphen-to-dot form, so legacy codes written in any of these shapes can
                // match.
                var raw = p.PartnerCode.Trim();
                var info = (p.Id, p.PartnerType);
                partnerLookup.TryAdd(raw, info);
                var noZero = NormalizeValretorCode(raw);
                if (noZero != raw)
                    partnerLookup.TryAdd(noZero, info);
                var hyphenToDot = raw.Replace("-", ".");
                if (hyphenToDot != raw && hyphenToDot != noZero)
                    partnerLookup.TryAdd(hyphenToDot, info);
            }

            // Maps a partner Id back to its trimmed CYRIVIA code, so transaction numbers use the
            // partner's own code rather than the legacy code that matched it.
            var idToCode = partners
                .ToDictionary(p => p.Id, p => p.PartnerCode.Trim());
            // Bridge entries use the indexer, so they overwrite any partner-derived key with the
            // same text. Their type comes only from the code prefix: "320.015" gives Supplier,
            // while any other code gives Customer, whatever the partner's stored type is.
            foreach (var (valretorCode, partnerId) in _valretorCodeToPartnerId)
            {
                var fallbackType = valretorCode.StartsWith("320") ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
                partnerLookup[valretorCode] = (partnerId, fallbackType);
            }

            // Valretor DB oku
            var openings = new List<ValretorCurrentAccountOpeningDto>();
            // All rows are buffered and the connection is disposed before any write starts, so the
            // legacy connection is never held open during the EF work.
            await using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct);
                const string sql = @"SELECT CRD_CHNO, CRD_CHADI, CRD_BOR, CRD_ALA, CRD_DBOR, CRD_DALA
                                     FROM DB_CARIDEVIR ORDER BY CRD_CHNO";
                await using var command = new SqlCommand(sql, connection);
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    openings.Add(new ValretorCurrentAccountOpeningDto
                    {
                        CRD_CHNO = SafeGetString(reader, 0),
                        CRD_CHADI = SafeGetString(reader, 1),
                        CRD_BOR = SafeGetDecimal(reader, 2),
                        CRD_ALA = SafeGetDecimal(reader, 3),
                        CRD_DBOR = SafeGetDecimal(reader, 4),
                        CRD_DALA = SafeGetDecimal(reader, 5)
                    });
                }
            }

            result.TotalRecords = openings.Count;
            // With no legacy rows the method returns here with TotalRecords zero, before any write
            // context is created.
            if (openings.Count == 0)
            {
                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                return result;
            }

            // One context tracks writes across all rows. The Local lookups below depend on it
            // still holding entities added since the last save.
            await using var writeContext = await _contextFactory.CreateDbContextAsync(ct);

            int glSkipped = 0;
            foreach (var opening in openings)
            {
                // Declared outside the try so the catch can detach just this row's unsaved
                // transaction.
                CurrentAccountTransaction? pendingTx = null;
                try
                {
                    var trimmedChno = opening.TrimmedChno;
                    var normalizedChno = NormalizeValretorCode(trimmedChno);
                    // The trimmed but unnormalized code serves as the second lookup key when the
                    // normalized form finds nothing.
                    var rawChno = trimmedChno.Trim();

                    // Codes that normalize to blank are skipped without a warning.
                    if (string.IsNullOrWhiteSpace(normalizedChno))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // GL hesap kodlarını atla — sadece müşteri (120) ve satıcı (320) kodları.
                    if (!normalizedChno.StartsWith("120.") &&
                        !normalizedChno.StartsWith("320.") &&
                        !normalizedChno.StartsWith("120.") &&
                        !normalizedChno.StartsWith("320."))
                    {
                        // GL skips are counted separately so that one summary warning can be added
                        // after the loop instead of one warning per row.
                        glSkipped++;
                        result.SkippedCount++;
                        continue;
                    }

                    // ProcessedRecords counts the rows finished before this one, so the reported
                    // figure runs one behind the current item.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Cari devir işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{normalizedChno} - {opening.CRD_CHADI.Trim()}"
                    });

                    // The normalized code is tried first, then the raw code. Warnings are capped
                    // at 100, and misses beyond that are only counted.
                    if (!partnerLookup.TryGetValue(normalizedChno, out var partnerInfo) &&
                        !partnerLookup.TryGetValue(rawChno, out partnerInfo))
                    {
                        if (result.Warnings.Count < 100)
                            result.Warnings.Add($"İş ortağı bulunamadı: {normalizedChno}");
                        result.SkippedCount++;
                        continue;
                    }

                    // Any partner type other than Customer is booked as a supplier account.
                    var isCustomer = partnerInfo.Type == BusinessPartnerType.Customer;
                    var accountType = isCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier;

                    var debit = opening.CRD_BOR;
                    var credit = opening.CRD_ALA;
                    // Example: debit 1500 and credit 400 give delta 1100. Debit 200 and credit 500
                    // give delta -300, which is stored as BalanceAfter -300 and
                    // AmountInLocalCurrency 300.
                    var delta = debit - credit;

                    // Only rows with both amounts zero are dropped. Equal nonzero amounts still
                    // proceed, with a delta of 0.
                    if (debit == 0 && credit == 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Falls back to the normalized legacy code when the Id has no entry in
                    // idToCode, for instance a bridge-mapped Id that is not among the loaded
                    // partners.
                    var partnerAoCode = idToCode.GetValueOrDefault(partnerInfo.Id, normalizedChno);
                    // Partner code "120.001" yields "DVR-120.001". Because the number depends only
                    // on the partner, several legacy rows mapping to one partner create just one
                    // transaction.
                    var txNumber = $"DVR-{partnerAoCode}";

                    // Aynı transaction zaten varsa üzerine ekleme (idempotent)
                    var exists = writeContext.Set<CurrentAccountTransaction>().Local.Any(t => t.TransactionNumber == txNumber) ||
                        await writeContext.Set<CurrentAccountTransaction>()
                        .AnyAsync(t => t.TransactionNumber == txNumber, ct);

                    if (!exists)
                    {
                        // The opening is dated January 1 of the current local year.
                        var tx = new CurrentAccountTransaction
                        {
                            TransactionNumber = txNumber,
                            TransactionDate = new DateTime(DateTime.Now.Year, 1, 1),
                            AccountType = accountType,
                            CustomerId = isCustomer ? partnerInfo.Id : null,
                            SupplierId = isCustomer ? null : partnerInfo.Id,
                            TransactionType = CurrentTransactionType.OPENING_BALANCE,
                            DebitAmount = debit,
                            CreditAmount = credit,
                            BalanceAfter = delta,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = Math.Abs(delta),
                            DocumentType = "OPENING",
                            DocumentNumber = txNumber,
                            Description = $"Cari devir: {opening.CRD_CHADI.Trim()}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        writeContext.Set<CurrentAccountTransaction>().Add(tx);
                        pendingTx = tx;
                    }

                    // Mevcut cari bakiye kaydını kontrol et.
                    var balance = writeContext.Set<CurrentAccountBalance>().Local
                        .FirstOrDefault(b =>
                            (isCustomer ? b.CustomerId == partnerInfo.Id : b.SupplierId == partnerInfo.Id) &&
                            b.AccountType == accountType)
                        ?? await writeContext.Set<CurrentAccountBalance>()
                        .FirstOrDefaultAsync(b =>
                            (isCustomer ? b.CustomerId == partnerInfo.Id : b.SupplierId == partnerInfo.Id) &&
                            b.AccountType == accountType, ct);

                    // An existing balance is overwritten, not accumulated: totals take this row's
                    // amounts, so the last row for a partner wins. TransactionCount is left
                    // unchanged.
                    if (balance != null)
                    {
                        balance.TotalDebit = debit;
                        balance.TotalCredit = credit;
                        balance.Balance = delta;
                        balance.LastTransactionDate = new DateTime(DateTime.Now.Year, 1, 1);
                        balance.CurrentAmount = Math.Abs(delta);
                        balance.ModifiedDate = DateTime.UtcNow;
                    }
                    else
                    {
                        // A fresh balance starts with TransactionCount 1 to account for the
                        // opening transaction.
                        var newBalance = new CurrentAccountBalance
                        {
                            AccountType = accountType,
                            CustomerId = isCustomer ? partnerInfo.Id : null,
                            SupplierId = isCustomer ? null : partnerInfo.Id,
                            CurrencyId = 1,
                            TotalDebit = debit,
                            TotalCredit = credit,
                            Balance = delta,
                            LastTransactionDate = new DateTime(DateTime.Now.Year, 1, 1),
                            TransactionCount = 1,
                            CurrentAmount = Math.Abs(delta),
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        // Until the next save, this balance is found through Local if another row
                        // maps to the same partner.
                        writeContext.Set<CurrentAccountBalance>().Add(newBalance);
                    }

                    result.SuccessCount++;

                    // Only successes advance the counter, so skipped and failed rows never trigger
                    // a batch save.
                    if (result.SuccessCount % 200 == 0)
                    {
                        await writeContext.SaveChangesAsync(ct);
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Cari devir {opening.TrimmedChno}: {ex.Message}");
                    // A failed save leaves the whole pending batch unwritable, so the tracker is
                    // cleared; otherwise only this record's pending transaction is dropped.
                    if (ex is DbUpdateException)
                        writeContext.ChangeTracker.Clear();
                    else if (pendingTx != null)
                        writeContext.Entry(pendingTx).State = EntityState.Detached;
                    // Without SkipErrors the rethrow reaches the outer catch and marks the run
                    // failed. Batches already saved stay written.
                    if (!options.SkipErrors) throw;
                }
            }

            // Saves whatever accumulated after the last 200-row batch. A failure here bypasses the
            // per-row catch and lands in the outer one.
            await writeContext.SaveChangesAsync(ct);

            // The summary is inserted at index 0 so it appears ahead of the per-partner warnings.
            if (glSkipped > 0)
                result.Warnings.Insert(0, $"{glSkipped} GL hesap kodu atlandı (sadece 120/320 müşteri/satıcı kodları işlenir)");

            // With SkipErrors the run counts as successful even when rows failed, and their errors
            // remain listed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            // This also catches cancellation through ct, which is reported as a general error
            // rather than rethrown.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
