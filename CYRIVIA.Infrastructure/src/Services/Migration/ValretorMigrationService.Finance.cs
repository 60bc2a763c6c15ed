/*
 * Copies expense transactions from an older SQL Server database into the application's journal
 * entries. It first loads the current chart of accounts and business partners into in-memory
 * lookups through one EF context. It then opens a separate SqlConnection, reads expense headers
 * and their ledger lines for the date range in the options, and groups the lines by transaction
 * code. Each header becomes a draft journal entry whose lines link to the first account whose code
 * starts with the old ledger code. Entries are saved every 500 items and once more at the end, and
 * failures or cancellation come back in the result rather than being thrown.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR sisteminden veri göçü servisi
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    public async Task<MigrationResult> MigrateFinanceAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Counts are kept in Statistics under "JournalEntries" and "JournalDetails" and read with
        // GetValueOrDefault, so a key not yet written counts as zero.
        var result = new MigrationResult();
        var connectionString = settings.BuildConnectionString();

        // Hesap eşleme tablosu (Eski KodMuhasebe -> Yeni AccountCode)
        var accountMapping = new Dictionary<string, int>(); // KodMuhasebe -> AccountPlanId
        // Keyed by exact partner name; when two partners share a name, the one read last
        // overwrites the earlier one.
        var partnerMapping = new Dictionary<string, (int Id, BusinessPartnerType Type)>(); // Unvan -> (Id, Type)

        try
        {
            // ═══════════════════════════════════════════════════════════════
            // ADIM 1: Hesap planı eşlemesi
            // ═══════════════════════════════════════════════════════════════
            progress?.Report(new MigrationProgress { Step = "Hesap planı eşleniyor", StepNumber = 1, TotalSteps = 4 });

            // The same context serves the lookups and later tracks and saves every new journal
            // entry, so it must stay open until the final save.
            using var context = await CreateContextAsync();
            var accounts = await context.AccountPlans.Select(a => new { a.Id, a.AccountCode }).ToListAsync(ct);
            // ToDictionary throws on a duplicate AccountCode, which the general catch turns into a
            // failed result.
            var accountByCode = accounts.ToDictionary(a => a.AccountCode, a => a.Id);

            // The keys are copied with ToList so the loop can write into the dictionary it is
            // walking over; the match taken is whichever prefix match comes first in dictionary
            // order, not the shortest code.
            foreach (var eskiKod in accountMapping.Keys.ToList())
            {
                // KodMuhasebe ile başlayan hesapları bul
                var matchingAccounts = accountByCode.Where(kv => kv.Key.StartsWith(eskiKod)).ToList();
                if (matchingAccounts.Any())
                {
                    accountMapping[eskiKod] = matchingAccounts.First().Value;
                    System.Diagnostics.Debug.WriteLine($"Eşleme: {eskiKod} -> {matchingAccounts.First().Key}");
                }
            }

            // ═══════════════════════════════════════════════════════════════
            // ADIM 2: Cari hesap eşlemesi
            // ═══════════════════════════════════════════════════════════════
            progress?.Report(new MigrationProgress { Step = "Cari eşleniyor", StepNumber = 2, TotalSteps = 4 });

            var partners = await context.BusinessPartners.Select(p => new { p.Id, p.Name, p.PartnerType }).ToListAsync(ct);
            foreach (var partner in partners)
            {
                partnerMapping[partner.Name] = (partner.Id, partner.PartnerType);
            }

            // ═══════════════════════════════════════════════════════════════
            // ADIM 3: Eski veriyi çekme
            // ═══════════════════════════════════════════════════════════════
            progress?.Report(new MigrationProgress { Step = "Eski sistem verisi okunuyor", StepNumber = 3, TotalSteps = 4 });

            var expenses = new List<ValretorExpenseDto>();
            var expenseDetails = new Dictionary<string, List<ValretorExpenseDetailDto>>(); // IslemKodu -> Detay satırları

            // Both old-system commands run one after another on this connection, and each reader
            // is disposed at the end of its using block before the next command starts.
            using var valretorConn = new SqlConnection(connectionString);
            await valretorConn.OpenAsync(ct);

            // Giderleri çek (KodBase'den filtrele - fatura mahsup olanlar)
            var expenseSql = @"
                SELECT 
                    g.IslemKodu,
                    g.Tarih,
                    g.Aciklama,
                    h.Unvan,
                    0 AS BelgeTipi,
                    g.IslemKodu AS BelgeNo,
                    NULL AS IrsaliyeNo,
                    NULL AS FaturaNo,
                    ISNULL((SELECT SUM(t.Tutar) FROM " + $"{settings.IslemTableName}" + @" t WHERE t.IslemKodu = g.IslemKodu AND t.BoA = 'B'), 0) AS ToplamTutar,
                    0 AS KdvOrani
                FROM " + $"{settings.GiderTableName}" + @" g
                OUTER APPLY (
                    SELECT TOP 1 t.HesapKodu FROM " + $"{settings.IslemTableName}" + @" t WHERE t.IslemKodu = g.IslemKodu AND t.BoA = 'B'
                ) dh
                LEFT JOIN " + $"{settings.HesaplarTableName}" + @" h ON dh.HesapKodu = h.HesapKodu
                WHERE g.Tarih >= @StartDate AND g.Tarih <= @EndDate";

            // The total is the sum of the transaction's "B" (debit) lines, or 0 if it has none.
            // The partner name comes from the account of one debit line picked by TOP 1 without
            // ORDER BY, and the LEFT JOIN keeps expenses whose account has no match, leaving Unvan
            // null.
            using (var cmd = new SqlCommand(expenseSql, valretorConn))
            {
                // Both bounds are inclusive, so a row whose Tarih carries a time later than
                // EndDate on the last day is excluded.
                cmd.Parameters.AddWithValue("@StartDate", options.StartDate);
                cmd.Parameters.AddWithValue("@EndDate", options.EndDate);

                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Columns are read by position and must match the SELECT order; IslemKodu and
                    // Tarih are read without a null check, so a null there ends the run with an
                    // error.
                    expenses.Add(new ValretorExpenseDto(
                        IslemKodu: reader.GetString(0),
                        Tarih: reader.GetDateTime(1),
                        Aciklama: reader.IsDBNull(2) ? null : reader.GetString(2),
                        Unvan: reader.IsDBNull(3) ? null : reader.GetString(3),
                        BelgeTipi: reader.GetInt32(4),
                        BelgeNo: reader.IsDBNull(5) ? null : reader.GetString(5),
                        IrsaliyeNo: reader.IsDBNull(6) ? null : reader.GetString(6),
                        FaturaNo: reader.IsDBNull(7) ? null : reader.GetString(7),
                        ToplamTutar: reader.IsDBNull(8) ? 0 : reader.GetDecimal(8),
                        KdvOrani: reader.IsDBNull(9) ? 0 : reader.GetInt32(9)));
                }
            }

            // Detayları çek
            var detailSql = @"
                SELECT 
                    IslemKodu,
                    ROW_NUMBER() OVER (ORDER BY IslemKodu, Tarih) AS Satir,
                    KodMuhasebe,
                    SUBSTRING(Aciklama, 1, 50) AS AciklamaKisa,
                    Tutar,
                    BoA,
                    Tarih,
                    ParaBirimi
                FROM " + $"{settings.IslemTableName}" + @"
                WHERE Tarih >= @StartDate AND Tarih <= @EndDate
                  AND KodMuhasebe IS NOT NULL AND KodMuhasebe <> ''
                ORDER BY IslemKodu, Tarih";

            // Lines are filtered by their own Tarih, so a line dated outside the range is dropped
            // even when its header is inside, and lines with an empty KodMuhasebe never reach the
            // entries.
            using (var cmd = new SqlCommand(detailSql, valretorConn))
            {
                cmd.Parameters.AddWithValue("@StartDate", options.StartDate);
                cmd.Parameters.AddWithValue("@EndDate", options.EndDate);

                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var detail = new ValretorExpenseDetailDto(
                        IslemKodu: reader.GetString(0),
                        Satir: Convert.ToInt32(reader.GetValue(1)),
                        KodMuhasebe: reader.GetString(2),
                        AciklamaKisa: reader.IsDBNull(3) ? null : reader.GetString(3),
                        Tutar: reader.GetDecimal(4),
                        BoA: reader.GetString(5),
                        Tarih: reader.GetDateTime(6),
                        ParaBirimi: reader.IsDBNull(7) ? 1 : reader.GetInt32(7));

                    // A list is created the first time a code appears; because the query orders by
                    // IslemKodu and then Tarih, each list is in date order.
                    if (!expenseDetails.ContainsKey(detail.IslemKodu))
                        expenseDetails[detail.IslemKodu] = new List<ValretorExpenseDetailDto>();
                    expenseDetails[detail.IslemKodu].Add(detail);
                }
            }

            // ═══════════════════════════════════════════════════════════════
            // ADIM 4: CYRIVIA'ye aktarma
            // ═══════════════════════════════════════════════════════════════
            progress?.Report(new MigrationProgress
            {
                Step = "CYRIVIA'ye aktarılıyor",
                StepNumber = 4,
                TotalSteps = 4,
                TotalItems = expenses.Count
            });

            // processed counts every expense, including dry-run ones, and drives the 500-item
            // batch checks.
            int processed = 0;
            foreach (var expense in expenses)
            {
                ct.ThrowIfCancellationRequested();
                processed++;

                // Cariyi bul
                int? partnerId = null;
                if (!string.IsNullOrEmpty(expense.Unvan) && partnerMapping.TryGetValue(expense.Unvan, out var partnerInfo))
                {
                    partnerId = partnerInfo.Id;
                }

                // A dry run only counts expenses; nothing is added to the context.
                if (options.DryRun)
                {
                    result.Statistics["JournalEntries"] = result.Statistics.GetValueOrDefault("JournalEntries") + 1;
                    continue;
                }

                // JournalEntry oluştur
                var documentType = expense.BelgeTipi switch
                {
                    4 => "İRS", // İrsaliyeli
                    5 => "FTR", // Faturalı
                    _ => "TYH"  // Serbest
                };

                // The description starts with Aciklama, or "Gider" when it is null; with BelgeTipi
                // 0 from the query, the switch above yields "TYH".
                var descParts = new List<string> { expense.Aciklama ?? "Gider" };
                if (!string.IsNullOrEmpty(expense.IrsaliyeNo))
                    descParts.Add($"İrs: {expense.IrsaliyeNo}");

                // DocumentNo falls back from FaturaNo to BelgeNo to IslemKodu; since the query
                // fills BelgeNo with IslemKodu, it normally equals the transaction code.
                var journalEntry = new JournalEntry
                {
                    EntryNumber = JournalEntry.GenerateEntryNumber(),
                    EntryDate = expense.Tarih,
                    DocumentNo = expense.FaturaNo ?? expense.BelgeNo ?? expense.IslemKodu,
                    DocumentType = documentType,
                    Description = string.Join(" - ", descParts),
                    BusinessPartnerId = partnerId,
                    LedgerType = LedgerType.General,
                    VatRate = expense.KdvOrani,
                    Status = EntryStatus.Draft
                };

                // Detayları ekle
                if (expenseDetails.TryGetValue(expense.IslemKodu, out var details))
                {
                    // Line numbers restart at 1 for each entry and do not reuse the Satir value
                    // from the query.
                    int lineNo = 1;
                    decimal totalDebit = 0;
                    decimal totalCredit = 0;

                    foreach (var detail in details)
                    {
                        // Only "B" is treated as debit; any other BoA value, such as "A", becomes
                        // a credit.
                        var isBorc = detail.BoA == "B";
                        var tutarTL = detail.ParaBirimi == 2 ? detail.Tutar : detail.Tutar;

                        string accountCode;
                        int? accountPlanId = null;
                        int? matHareketId = null;

                        // Masraf ağacı hesabı mı?
                        accountCode = detail.KodMuhasebe;

                        // The first time a code is seen, the first account whose code starts with
                        // it is cached; for example, "770" could map to "770.01.001". A code with
                        // no match is not cached, so the search repeats for each of its lines.
                        if (accountPlanId == null && !accountMapping.ContainsKey(detail.KodMuhasebe))
                        {
                            // KodMuhasebe ile başlayan ilk hesabı eşle
                            var match = accountByCode.FirstOrDefault(kv => kv.Key.StartsWith(detail.KodMuhasebe));
                            if (match.Key != null)
                                accountMapping[detail.KodMuhasebe] = match.Value;
                        }
                        // When no account matched, AccountPlanId stays null but the line still
                        // keeps the old code in AccountCode.
                        if (accountPlanId == null && accountMapping.TryGetValue(detail.KodMuhasebe, out var mappedId))
                        {
                            accountPlanId = mappedId;
                        }

                        // Each line puts its amount on exactly one side, with the other side set
                        // to zero.
                        var journalDetail = new JournalEntryDetail
                        {
                            LineNumber = lineNo++,
                            AccountCode = accountCode ?? "",
                            AccountPlanId = accountPlanId,
                            DebitAmount = isBorc ? tutarTL : 0,
                            CreditAmount = isBorc ? 0 : tutarTL,
                            Description = detail.AciklamaKisa,
                            MatHareketId = matHareketId
                        };

                        journalEntry.Details.Add(journalDetail);

                        if (isBorc) totalDebit += tutarTL;
                        else totalCredit += tutarTL;
                    }

                    // Totals are set only when the expense has lines; an expense without lines is
                    // still added, with no details and its default totals.
                    journalEntry.TotalDebit = totalDebit;
                    journalEntry.TotalCredit = totalCredit;
                }

                // The details are attached through the entry's Details collection, so saving the
                // entry saves its lines as well.
                context.JournalEntries.Add(journalEntry);
                result.Statistics["JournalEntries"] = result.Statistics.GetValueOrDefault("JournalEntries") + 1;
                // Details.Count is zero for an expense without lines, so this sum matches the
                // number of lines built.
                result.Statistics["JournalDetails"] = result.Statistics.GetValueOrDefault("JournalDetails") + journalEntry.Details.Count;

                // Batch kaydet
                if (processed % 500 == 0)
                {
                    // Each batch is committed as it is reached; ProcessedItems is reported only at
                    // these 500-item points.
                    await context.SaveChangesAsync(ct);
                    progress?.Report(new MigrationProgress
                    {
                        Step = "CYRIVIA'ye aktarılıyor",
                        StepNumber = 4,
                        TotalSteps = 4,
                        ProcessedItems = processed,
                        TotalItems = expenses.Count
                    });
                }
            }

            // Kalan kayıtları kaydet
            if (!options.DryRun && processed % 500 != 0)
            {
                // This saves the remainder; for example, 1,234 expenses are saved at 500 and
                // 1,000, then 234 here. When the count is an exact multiple of 500, the last batch
                // has already been saved.
                await context.SaveChangesAsync(ct);
            }

            // Success is set only after every expense has been handled and the final save has
            // finished.
            result.Success = true;
            result.Message = options.DryRun
                ? $"DRY RUN: {result.Statistics.GetValueOrDefault("JournalEntries")} gider incelendi"
                : $"{result.Statistics.GetValueOrDefault("JournalEntries")} gider ve {result.Statistics.GetValueOrDefault("JournalDetails")} detay aktarıldı";

            return result;
        }
        catch (OperationCanceledException)
        {
            // Batches saved before cancellation are not undone here; the result only reports that
            // the transfer was stopped.
            result.Success = false;
            result.Message = "Aktarım kullanıcı tarafından iptal edildi.";
            return result;
        }
        catch (Exception ex)
        {
            // Any other error, including database and reader failures, is turned into a failed
            // result, with the full exception text added to Errors.
            result.Success = false;
            result.Message = $"Aktarım hatası: {ex.Message}";
            result.Errors.Add(ex.ToString());
            return result;
        }
    }
}
