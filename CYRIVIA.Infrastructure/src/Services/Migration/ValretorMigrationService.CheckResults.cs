/*
 * Copies check and note result rows from two legacy result tables into the check ledger: each row
 * becomes a check history entry and may fill dates, endorsee or bank account on the matching
 * check. For each table it reads the column names, picks source columns by name patterns, loads
 * every row into DTOs and then matches each row to a check through its portfolio key. The bank
 * account lookup is built once, while partner and portfolio lookups come from the caller. Changes
 * are saved once per table, and a failing table is logged and its pending changes discarded before
 * the next one.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService
{
    /// <summary>
    /// portfoyToCheckId must be keyed by the portfolio number without its trailing "-n" sequence,
    /// because result rows are reduced to that form before lookup; partnerLookup is tried with both
    /// normalized and raw codes.
    /// </summary>
    private async Task SyncCheckResultsAsync(CyriviaDbContext context, string connStr, MigrationResult result, Dictionary<string, int> portfoyToCheckId, Dictionary<string, (int Id, BusinessPartnerType PartnerType)> partnerLookup, MigrationOptions options, CancellationToken ct)
    {
        // 1. Gelen çek/senet sonuç kayıtlarını tüm standart sonuç tablolarından toplayacağız.
        string[] resultTables = { "DB_ACEKSONUC", "DB_BCEKSONUC" };

        // 2. Banka Hesapları eşleştirme sözlüğü
        var bankAccounts = await context.Set<BankAccount>()
            .Select(b => new { b.Id, b.Code })
            .AsNoTracking()
            .ToListAsync(ct);
            
        // Codes are trimmed and compared case-insensitively, so " ab01" and "AB01" resolve to the
        // same account.
        var accountLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach(var ba in bankAccounts)
        {
            // TryAdd keeps the first account when two codes collide after trimming, instead of
            // throwing.
            accountLookup.TryAdd(ba.Code.Trim(), ba.Id);
        }

        // Each table is handled independently; a failure in one is caught below and the loop moves
        // on to the next.
        foreach (var table in resultTables)
        {
            try
            {
                // Fetch Results
                List<ValretorCheckResultDto> sonuclar = new();

                // A fresh connection is opened per table and disposed when its rows have been
                // read, before any EF work starts.
                using (var sqlConn = new SqlConnection(connStr))
                {
                    await sqlConn.OpenAsync(ct);

                    HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // TOP 0 returns no rows but still exposes the result schema, which is
                        // enough to list the column names.
                        using var colCmd = new SqlCommand($"SELECT TOP 0 * FROM {table}", sqlConn);
                        using var colReader = await colCmd.ExecuteReaderAsync(ct);
                        for (int i = 0; i < colReader.FieldCount; i++)
                        {
                            columns.Add(colReader.GetName(i));
                        }
                    }
                    catch (SqlException ex) when (ex.Number == 208)
                    {
                        // The continue skips to the next table; leaving the using block disposes
                        // the connection. Other SQL errors fall through to the outer catch.
                        result.Warnings.Add($"[Çekler ve Senetler] Çek sonuç tablo {table} bulunamadı.");
                        continue;
                    }

                    if (columns.Count == 0)
                    {
                        result.Warnings.Add($"[Çekler ve Senetler] {table} tablosu boş veya erişilemez.");
                        continue;
                    }

                    // Source columns are found by name fragments, so a table whose names differ
                    // slightly can still be read; a missing column becomes null and is replaced by
                    // a literal below.
                    string? portfoyCol = columns.FirstOrDefault(c => c.IndexOf("PORTFOY", StringComparison.OrdinalIgnoreCase) >= 0);
                    // If no column contains both ISLEM and TAR, an exact TARIH column is used as
                    // the operation date.
                    string? islemTarCol = columns.FirstOrDefault(c => c.IndexOf("ISLEM", StringComparison.OrdinalIgnoreCase) >= 0 && c.IndexOf("TAR", StringComparison.OrdinalIgnoreCase) >= 0) 
                                          ?? columns.FirstOrDefault(c => c.Equals("TARIH", StringComparison.OrdinalIgnoreCase));
                    string? sonucTarCol = columns.FirstOrDefault(c => c.IndexOf("SONUC", StringComparison.OrdinalIgnoreCase) >= 0 && c.IndexOf("TAR", StringComparison.OrdinalIgnoreCase) >= 0);
                    // An exact SONUC column is preferred; otherwise a SONUC column without TAR, so
                    // the result-date column is not taken as the result code.
                    string? sonucCol = columns.FirstOrDefault(c => c.Equals("SONUC", StringComparison.OrdinalIgnoreCase)) ?? columns.FirstOrDefault(c => c.IndexOf("SONUC", StringComparison.OrdinalIgnoreCase) >= 0 && c.IndexOf("TAR", StringComparison.OrdinalIgnoreCase) < 0);
                    string? tutarCol = columns.FirstOrDefault(c => c.IndexOf("TUTAR", StringComparison.OrdinalIgnoreCase) >= 0);
                    string? vrkCol = columns.FirstOrDefault(c => c.IndexOf("VRK", StringComparison.OrdinalIgnoreCase) >= 0);
                    // "ACIK" itself contains "CIK", so names with ACIK are excluded to avoid
                    // picking the description column here.
                    string? cikCol = columns.FirstOrDefault(c => c.IndexOf("CIK", StringComparison.OrdinalIgnoreCase) >= 0 && c.IndexOf("ACIK", StringComparison.OrdinalIgnoreCase) < 0);
                    string? acikCol = columns.FirstOrDefault(c => c.Equals("ACIK", StringComparison.OrdinalIgnoreCase)) ?? columns.FirstOrDefault(c => c.IndexOf("ACIKLAMA", StringComparison.OrdinalIgnoreCase) >= 0);

                    // Without the portfolio column no row can be tied to a check, so the whole
                    // table is skipped with a warning that lists the columns found.
                    if (portfoyCol == null)
                    {
                        result.Warnings.Add($"[Çekler ve Senetler] {table}: PORTFOY kolonu bulunamadı. Mevcut kolonlar: {string.Join(", ", columns)}");
                        continue;
                    }

                    // The select list always has eight entries in a fixed order; absent columns
                    // become constant literals so the reader indexes 0 to 7 below always line up.
                    var selectCols = new List<string> { portfoyCol };
                    selectCols.Add(islemTarCol ?? "'' AS ISLEM_TAR");
                    selectCols.Add(sonucTarCol ?? "'' AS SONUC_TAR");
                    selectCols.Add(sonucCol ?? "'' AS SONUC");
                    // A NULL amount is read as 0, and a missing amount column yields 0 for every
                    // row.
                    selectCols.Add(tutarCol != null ? $"ISNULL({tutarCol},0) AS TUTAR" : "0 AS TUTAR");
                    selectCols.Add(vrkCol ?? "'' AS VRK_CHNO");
                    selectCols.Add(cikCol ?? "'' AS CIK_CHNO");
                    selectCols.Add(acikCol ?? "'' AS ACIK");

                    // Rows come ordered by portfolio number; combined with the first-value-wins
                    // date updates below, the first matching row in this order sets a check's
                    // dates.
                    string query = $"SELECT {string.Join(", ", selectCols)} FROM {table} ORDER BY {portfoyCol}";

                    // The detected column list is logged as a warning for every table that gets
                    // this far, as a diagnostic trail.
                    result.Warnings.Add($"[Çekler ve Senetler] {table} kolonlar: {string.Join(", ", columns)}");

                    using var cmd = new SqlCommand(query, sqlConn);
                    using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        sonuclar.Add(new ValretorCheckResultDto
                        {
                            PORTFOY_NO_SIRA = SafeGetString(reader, 0),
                            ISLEM_TAR = SafeGetString(reader, 1),
                            SONUC_TAR = SafeGetString(reader, 2),
                            SONUC = SafeGetString(reader, 3),
                            TUTAR = SafeGetDecimal(reader, 4),
                            VRK_CHNO = SafeGetString(reader, 5),
                            CIK_CHNO = SafeGetString(reader, 6),
                            ACIK = SafeGetString(reader, 7)
                        });
                    }
                }

                // Every row has already been read into memory, so the per-row EF work below does
                // not share the open reader.
                foreach (var s in sonuclar)
                {
                    try
                    {
                        // Base packet mu yoksa sırasız mı kontrolü (Sonuçlardaki portföy numarası "500-1", "500-2" şeklinde olabilir)
                        string portKey = s.TrimmedPortfoyNoSira;
                        int dashIdx = portKey.LastIndexOf('-');
                        // Only a dash after position 0 is treated as a separator: "500-1" becomes
                        // "500", "500" stays "500", and "-7" is kept whole.
                        string baseKey = dashIdx > 0 ? portKey.Substring(0, dashIdx) : portKey;

                        // Rows with no matching check are skipped without a warning or error.
                        if (!portfoyToCheckId.TryGetValue(baseKey, out int targetCheckId))
                            continue; // Eşleşen çek yok, geç

                        CheckStatus mappedStatus = MapCheckSonuc(s.TrimmedSonuc);

                        DateTime opDate = ParseValretorDate(s.ISLEM_TAR.Trim(), DateTime.Today);
                        // When the raw value is ten characters long, contains a dash and parses as
                        // a standard date, that parse overrides the result of ParseValretorDate.
                        if (s.ISLEM_TAR.Trim().Length == 10 && s.ISLEM_TAR.Contains('-') && DateTime.TryParse(s.ISLEM_TAR.Trim(), out var dObj))
                        {
                            opDate = dObj;
                        }

                        // Create CheckHistory record to preserve all historical operations
                        var history = new CheckHistory
                        {
                            CheckId = targetCheckId,
                            TransactionDate = opDate,
                            FromStatus = CheckStatus.Portfolio,
                            ToStatus = mappedStatus,
                            Description = !string.IsNullOrWhiteSpace(s.ACIK.Trim()) ? s.ACIK.Trim() : null,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };

                        string cikChNo = s.CIK_CHNO.Trim();
                        // The endorsee is looked up only for endorsed results, trying the
                        // normalized code first and then the trimmed raw code.
                        if (!string.IsNullOrWhiteSpace(cikChNo) && mappedStatus == CheckStatus.ENDORSED)
                        {
                            string normCik = NormalizeValretorCode(cikChNo);
                            if (partnerLookup.TryGetValue(normCik, out var bpVal) || partnerLookup.TryGetValue(cikChNo, out bpVal))
                            {
                                history.EndorsedToId = bpVal.Id;
                            }
                        }

                        context.Set<CheckHistory>().Add(history);

                        // 3. Ana Check kaydını güncelle (Date alanlarını doldur)
                        if (mappedStatus == CheckStatus.ENDORSED || mappedStatus == CheckStatus.PAID || mappedStatus == CheckStatus.COLLECTED)
                        {
                            // FindAsync returns an already tracked instance when there is one, so
                            // several results for the same check update the same object before the
                            // single save.
                            var checkRecord = await context.Set<Check>().FindAsync(new object[] { targetCheckId }, ct);
                            if (checkRecord != null)
                            {
                                // Update Milestone Dates
                                if (mappedStatus == CheckStatus.ENDORSED)
                                {
                                    // Dates are filled only when empty, so later rows for the same
                                    // check never overwrite an earlier milestone.
                                    if (!checkRecord.EndorsementDate.HasValue) checkRecord.EndorsementDate = opDate;
                                    if (!checkRecord.ExitDate.HasValue) checkRecord.ExitDate = opDate;

                                    // Update Endorsee Reference if tracked
                                    if (!string.IsNullOrWhiteSpace(cikChNo))
                                    {
                                        // An existing customer or supplier endorsee is kept; only
                                        // a check with neither set receives one.
                                        if (checkRecord.EndorsedToCustomerId == null && checkRecord.EndorsedToSupplierId == null)
                                        {
                                            string normCik = NormalizeValretorCode(cikChNo);
                                            if (partnerLookup.TryGetValue(normCik, out var bpVal) || partnerLookup.TryGetValue(cikChNo, out bpVal))
                                            {
                                                // Supplier partners go to the supplier reference and
                                                // every other partner type goes to the customer
                                                // reference.
                                                if (bpVal.PartnerType == BusinessPartnerType.Supplier)
                                                {
                                                    checkRecord.EndorsedToSupplierId = bpVal.Id;
                                                }
                                                else
                                                {
                                                    checkRecord.EndorsedToCustomerId = bpVal.Id;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (mappedStatus == CheckStatus.PAID)
                                {
                                    // Banka Şube / Banka Hesabı Atanması
                                    // Vrk_chno veya Cik_chno (daha yaygın olarak Vrk_chno tahsildeki banka hesabı)
                                    string targetBankNo = !string.IsNullOrWhiteSpace(s.VRK_CHNO.Trim()) ? s.VRK_CHNO.Trim() : s.CIK_CHNO.Trim();
                                    // A blank value in both fields leaves the bank account
                                    // unchanged; unlike the other cases, no date is set for this
                                    // status.
                                    if (!string.IsNullOrWhiteSpace(targetBankNo))
                                    {
                                        string normBk = NormalizeValretorCode(targetBankNo);
                                        // The code is tried normalized, then with dashes replaced
                                        // by dots, so a raw "12-34" can match an account coded
                                        // "12.34".
                                        if (accountLookup.TryGetValue(normBk, out int accId) || accountLookup.TryGetValue(targetBankNo.Replace("-", "."), out accId))
                                        {
                                            // The account is written to both the history entry and
                                            // the check so each records where payment went.
                                            history.BankAccountId = accId;
                                            checkRecord.BankAccountId = accId;
                                        }
                                    }
                                }
                                else if (mappedStatus == CheckStatus.COLLECTED)
                                {
                                    // The collection date, like the endorsement dates, is set only
                                    // if the check does not already have one.
                                    if (!checkRecord.CollectionDate.HasValue) checkRecord.CollectionDate = opDate;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error messages stop being added after 50, but processing continues; with
                        // SkipErrors off the exception goes to the table-level catch instead.
                        if (result.Errors.Count < 50) result.Errors.Add($"Çek sonuç {s.TrimmedPortfoyNoSira}: {ex.Message}");
                        // Rethrowing abandons the rest of this table and skips its SaveChanges;
                        // the outer catch then discards its pending changes.
                        if (!options.SkipErrors) throw;
                    }
                }

                // All history rows and check updates for this table are saved together in one
                // call.
                await context.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                // The same 50-message cap applies to table-level failures, which are recorded
                // without rethrowing, so the method returns normally.
                if (result.Errors.Count < 50) result.Errors.Add($"Çek sonuç tablo {table}: {ex.Message}");
                // DbContext'i temizle ki sonraki tablolara bozuk state ile degil temiz state ile devam edilsin
                context.ChangeTracker.Clear();
            }
        }
    }
}
