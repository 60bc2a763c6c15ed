/*
 * Reads paged cheque and transfer rows from a Valretor SQL Server database into DTOs, builds
 * ledger accounts from active finance accounts, and supplies the code, name and city helpers the
 * migration uses. Each reader opens its own connection, pages with OFFSET/FETCH over a fixed ORDER
 * BY, and maps columns by position through SafeGetString and SafeGetDecimal. The ledger sync saves
 * twice: it first inserts missing ledger accounts, then links ParentId from the account hierarchy,
 * which needs the ids given out by the first save. The lookup helpers share NormalizeValretorCode
 * and ResolveCityCode, so codes and city names written in different formats reach the same key.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    /// <summary>
    /// Valretor Yazılım SQL Server veritabanından CYRIVIA'ye veri aktarımı.
    /// </summary>
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Returns one page of cheques ordered by portfolio number, with skip and take mapping to
        /// OFFSET/FETCH. Any failure, including cancellation, is passed on to the caller.
        /// </summary>
        public async Task<List<ValretorReceivedCheckDto>> GetValretorChecksAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
        {
            var items = new List<ValretorReceivedCheckDto>();
            try
            {
                await using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync(ct);

                // SQL Server accepts OFFSET/FETCH only after an ORDER BY, and pages stay
                // consistent only while that order is stable. For example, skip=200 and take=100
                // return the 201st to 300th cheques by portfolio number.
                var sql = @"
                SELECT ACK_PORTFOY_NO, ACK_CS, ACK_ALK_NUM, ACK_ALK_TAR, ACK_CEKNO,
                       ACK_BANKA_NO, ACK_BANKA_ADI, ACK_BANKA_SUBE, ACK_VADE, ACK_TUTAR,
                       ACK_KISMI_TAHSIL, ACK_SONUC, ACK_VRK_NUM, ACK_VRK_CHNO, ACK_VRK_CHADI,
                       ACK_ALK_CHNO, ACK_ALK_CHADI, ACK_BORCLU, ACK_VRK_TAR
                FROM DB_ACEKLER
                ORDER BY ACK_PORTFOY_NO
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";

                await using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Skip", skip);
                cmd.Parameters.AddWithValue("@Take", take);

                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Ordinals 0 to 18 follow the SELECT list position by position, so adding or
                    // reordering a column in the query means renumbering every field below.
                    items.Add(new ValretorReceivedCheckDto
                    {
                        ACK_PORTFOY_NO = SafeGetString(reader, 0),
                        ACK_CS = SafeGetString(reader, 1),
                        ACK_ALK_NUM = SafeGetString(reader, 2),
                        ACK_ALK_TAR = SafeGetString(reader, 3),
                        ACK_CEKNO = SafeGetString(reader, 4),
                        ACK_BANKA_NO = SafeGetString(reader, 5),
                        ACK_BANKA_ADI = SafeGetString(reader, 6),
                        ACK_BANKA_SUBE = SafeGetString(reader, 7),
                        ACK_VADE = SafeGetString(reader, 8),
                        ACK_TUTAR = SafeGetDecimal(reader, 9),
                        ACK_KISMI_TAHSIL = SafeGetDecimal(reader, 10),
                        ACK_SONUC = SafeGetString(reader, 11),
                        ACK_VRK_NUM = SafeGetString(reader, 12),
                        ACK_VRK_CHNO = SafeGetString(reader, 13),
                        ACK_VRK_CHADI = SafeGetString(reader, 14),
                        ACK_ALK_CHNO = SafeGetString(reader, 15),
                        ACK_ALK_CHADI = SafeGetString(reader, 16),
                        ACK_BORCLU = SafeGetString(reader, 17),
                        ACK_VRK_TAR = SafeGetString(reader, 18)
                    });
                }
            }
            catch { throw; }

            return items;
        }

        /// <summary>
        /// Pages transfers by VM_NUM in the same way as the cheque reader. Errors and cancellation
        /// are also passed on to the caller here.
        /// </summary>
        public async Task<List<ValretorTransferDto>> GetValretorTransfersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
        {
            var items = new List<ValretorTransferDto>();
            try
            {
                await using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync(ct);

                // Paged exactly like the cheque query; VM_NUM supplies the order that keeps
                // successive pages from overlapping.
                var sql = @"
                SELECT VM_NUM, VM_TAR, VM_ACHNO, VM_ACHADI, VM_BCHNO, VM_BCHADI,
                       VM_TUTAR, VM_PARA, VM_KUR, VM_DOVIZ, VM_TIP, VM_EVRAK,
                       VM_ISIM, VM_ACIKLAMA, VM_ABANKA, VM_BBANKA, VM_IPTAL
                FROM DB_VIRMANLAR
                ORDER BY VM_NUM
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";

                await using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Skip", skip);
                cmd.Parameters.AddWithValue("@Take", take);

                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // As with cheques, each ordinal must match its position in the SELECT list.
                    // Amount, rate and currency value are read as decimals, and everything else is
                    // read as a string.
                    items.Add(new ValretorTransferDto
                    {
                        VM_NUM = SafeGetString(reader, 0),
                        VM_TAR = SafeGetString(reader, 1),
                        VM_ACHNO = SafeGetString(reader, 2),
                        VM_ACHADI = SafeGetString(reader, 3),
                        VM_BCHNO = SafeGetString(reader, 4),
                        VM_BCHADI = SafeGetString(reader, 5),
                        VM_TUTAR = SafeGetDecimal(reader, 6),
                        VM_PARA = SafeGetString(reader, 7),
                        VM_KUR = SafeGetDecimal(reader, 8),
                        VM_DOVIZ = SafeGetDecimal(reader, 9),
                        VM_TIP = SafeGetString(reader, 10),
                        VM_EVRAK = SafeGetString(reader, 11),
                        VM_ISIM = SafeGetString(reader, 12),
                        VM_ACIKLAMA = SafeGetString(reader, 13),
                        VM_ABANKA = SafeGetString(reader, 14),
                        VM_BBANKA = SafeGetString(reader, 15),
                        VM_IPTAL = SafeGetString(reader, 16)
                    });
                }
            }
            catch { throw; }

            return items;
        }

        /// <summary>
        /// Creates a LedgerAccount for every active Account whose trimmed code is not yet a ledger
        /// code, compared case-insensitively, then fills in missing parent links. Running it again
        /// adds no duplicates and leaves existing ParentId values untouched.
        /// </summary>
        private async Task SyncLedgerAccountsFromAccountsAsync(CancellationToken ct)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var existingCodes = await context.LedgerAccounts
                .Select(la => la.AccountCode)
                .ToListAsync(ct);
            // Newly created codes are added to this set as well, so two accounts with the same
            // code yield only one ledger.
            var existingCodeSet = new HashSet<string>(existingCodes, StringComparer.OrdinalIgnoreCase);

            var accounts = await context.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive)
                .ToListAsync(ct);

            var newLedgers = new List<LedgerAccount>();
            foreach (var acc in accounts)
            {
                // A null code becomes empty and is skipped with blank codes, so no ledger is ever
                // created without a code.
                var code = acc.Code?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(code) || existingCodeSet.Contains(code))
                    continue;

                // An unmapped AccountType falls back to Asset and an unmapped nature to Debit. The
                // flags come only from code prefixes: for example, "120.01.0601" is a control
                // account but neither cash nor bank, and any code starting with "100" counts as
                // cash.
                var ledger = new LedgerAccount
                {
                    AccountCode = code,
                    AccountName = acc.Name ?? code,
                    AccountType = acc.AccountType switch
                    {
                        CYRIVIA.Domain.Entities.Finance.AccountType.LIABILITY => CYRIVIA.Domain.Entities.Accounting.AccountType.Liability,
                        CYRIVIA.Domain.Entities.Finance.AccountType.EQUITY => CYRIVIA.Domain.Entities.Accounting.AccountType.Equity,
                        CYRIVIA.Domain.Entities.Finance.AccountType.REVENUE => CYRIVIA.Domain.Entities.Accounting.AccountType.Revenue,
                        CYRIVIA.Domain.Entities.Finance.AccountType.EXPENSE => CYRIVIA.Domain.Entities.Accounting.AccountType.Expense,
                        _ => CYRIVIA.Domain.Entities.Accounting.AccountType.Asset
                    },
                    NormalBalance = acc.Nature switch
                    {
                        CYRIVIA.Domain.Entities.Finance.AccountNature.DEBIT => BalanceDirection.Debit,
                        CYRIVIA.Domain.Entities.Finance.AccountNature.CREDIT => BalanceDirection.Credit,
                        _ => BalanceDirection.Debit
                    },
                    Level = acc.Level,
                    IsPostable = acc.AllowPosting,
                    IsCashAccount = code.StartsWith("100"),
                    IsBankAccount = code.StartsWith("102"),
                    IsControlAccount = code.StartsWith("120") || code.StartsWith("320"),
                    CurrencyId = acc.CurrencyId,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                newLedgers.Add(ledger);
                existingCodeSet.Add(code);
            }

            // Saving here comes before the parent pass, so the new ledgers have database ids that
            // can be stored in ParentId.
            if (newLedgers.Count > 0)
            {
                context.LedgerAccounts.AddRange(newLedgers);
                await context.SaveChangesAsync(ct);
            }

            // Sync ParentId chain: set LedgerAccount.ParentId based on Account.ParentAccountId
            var accountsWithParent = accounts.Where(a => a.ParentAccountId.HasValue).ToList();
            if (accountsWithParent.Count > 0)
            {
                // Maps an account id to its trimmed code, so a parent account can be reached as a
                // ledger through its code.
                var accountIdToCode = accounts.ToDictionary(a => a.Id, a => a.Code.Trim());
                // Reloads every ledger, including the ones just inserted, as tracked entities, so
                // ParentId assignments below are picked up by SaveChangesAsync.
                var allLedgers = await context.LedgerAccounts.ToListAsync(ct);
                var ledgerByCode = new Dictionary<string, LedgerAccount>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first ledger for a code, so a second ledger with the same code
                // cannot replace it.
                foreach (var l in allLedgers) ledgerByCode.TryAdd(l.AccountCode.Trim(), l);

                bool anyUpdated = false;
                foreach (var acc in accountsWithParent)
                {
                    var childCode = acc.Code.Trim();
                    // A link is set only when the child ledger exists, has no parent yet, and the
                    // parent account's code also resolves to a ledger. If any step fails, the
                    // child is left as it is.
                    if (ledgerByCode.TryGetValue(childCode, out var childLedger) &&
                        !childLedger.ParentId.HasValue &&
                        accountIdToCode.TryGetValue(acc.ParentAccountId!.Value, out var parentCode) &&
                        ledgerByCode.TryGetValue(parentCode, out var parentLedger))
                    {
                        childLedger.ParentId = parentLedger.Id;
                        anyUpdated = true;
                    }
                }
                if (anyUpdated)
                    await context.SaveChangesAsync(ct);
            }
        }

        /// <summary>
        /// Conditions are checked in order and the first substring match wins; a null input throws
        /// on ToUpperInvariant. For example, "Açılış" becomes "AÇILIŞ" and matches "AÇIL", giving
        /// Opening, and "Kapanış" gives Closing. Any text that matches nothing falls back to
        /// Mahsup.
        /// </summary>
        private VoucherType MapFisTurToVoucherType(string fisTur)
        {
            var upper = fisTur.ToUpperInvariant();
            if (upper.Contains("ACIL") || upper.Contains("AÇIL") || upper.Contains("DEVIR"))
                return VoucherType.Opening;
            if (upper.Contains("KAPAN") || upper.Contains("KAPANIŞ"))
                return VoucherType.Closing;
            if (upper.Contains("DÜZELT") || upper.Contains("DUZELT"))
                return VoucherType.Adjustment;
            if (upper.Contains("AMORT"))
                return VoucherType.Depreciation;
            if (upper.Contains("KARŞI") || upper.Contains("KARSI"))
                return VoucherType.Mahsup;
            return VoucherType.Mahsup;
        }

        /// <summary>
        /// Builds a case-insensitive map from customer number to name, address, city, phone, tax
        /// number and tax office. It reads the table with the NOLOCK hint, so rows still being
        /// written elsewhere can be returned.
        /// </summary>
        private async Task<Dictionary<string, (string Name, string Address, string City, string Phone, string TaxNo, string TaxOffice)>> LoadValretorCustomerNameLookupAsync(ValretorConnectionSettings settings, CancellationToken ct)
        {
            var lookup = new Dictionary<string, (string Name, string Address, string City, string Phone, string TaxNo, string TaxOffice)>(StringComparer.OrdinalIgnoreCase);
            await using var conn = new SqlConnection(settings.GetConnectionString());
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand(
                @"SELECT CS_NUM, CS_ADI, CS_ADR1, CS_SEHR, CS_TEL, CS_VN, CS_VD FROM DB_CARI_SICIL WITH (NOLOCK)",
                conn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // For a database NULL, DBNull.ToString() returns an empty string, so such rows are
                // skipped by the check below.
                var rowNum = reader["CS_NUM"]?.ToString()?.Trim() ?? "";
                var num = NormalizeValretorCode(rowNum);
                var adi = reader["CS_ADI"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(num) && !string.IsNullOrEmpty(adi))
                {
                    var data = (adi, reader["CS_ADR1"]?.ToString()?.Trim(), reader["CS_SEHR"]?.ToString()?.Trim(), reader["CS_TEL"]?.ToString()?.Trim(), reader["CS_VN"]?.ToString()?.Trim(), reader["CS_VD"]?.ToString()?.Trim());
                    // Each row is stored under up to three keys so that callers find it in
                    // whichever format they hold. For example, "120-001-601" is stored as
                    // "120.01.0601", "120-001-601" and "120.001.601". When keys collide, TryAdd
                    // keeps the earlier row.
                    lookup.TryAdd(num, data);
                    if (rowNum != num) lookup.TryAdd(rowNum, data);
                    var withDot = rowNum.Replace("-", ".");
                    if (withDot != num && withDot != rowNum) lookup.TryAdd(withDot, data);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Prefers the part of bkod before the first dash when it is two or more digits, for
        /// example "34-5" gives "34". Otherwise it resolves the city name, and it returns "00" when
        /// both fail. A single digit such as "6-1" does not qualify here and falls through to the
        /// city.
        /// </summary>
        private static string DeriveIlKodu(string? bkod, string? sehir, Dictionary<string, string> cityCodeLookup)
        {
            if (!string.IsNullOrWhiteSpace(bkod))
            {
                var trimmed = bkod.Trim();
                var dashIdx = trimmed.IndexOf('-');
                var prefix = dashIdx > 0 ? trimmed[..dashIdx] : trimmed;
                if (prefix.Length >= 2 && prefix.All(char.IsDigit))
                    return prefix.PadLeft(2, '0');
            }
            var cs = ResolveCityCode(sehir, cityCodeLookup);
            return !string.IsNullOrEmpty(cs) ? cs : "00";
        }

        /// <summary>
        /// Returns null when the test filter is off, has no terms, or matches no customers;
        /// otherwise it returns a comma-separated list of quoted codes for an IN clause. Each term
        /// is bound as a LIKE %term% parameter on the name, and results are limited to 120 and 320
        /// codes in both separator styles.
        /// </summary>
        private static async Task<string?> GetValretorChnoInClauseAsync(string connStr, MigrationOptions options, CancellationToken ct)
        {
            if (!options.HasTestFilter) return null;

            var terms = options.GetTestFilterTerms().ToList();
            if (terms.Count == 0) return null;

            var nameFilter = string.Join(" OR ", terms.Select((t, i) => $"CS_ADI LIKE @Term{i}"));

            var filterSql = $@"SELECT CS_NUM FROM DB_CARI_SICIL
            WHERE ({nameFilter})
              AND (CS_NUM LIKE '120-%' OR CS_NUM LIKE '320-%'
                OR CS_NUM LIKE '120.%' OR CS_NUM LIKE '320.%')";

            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand(filterSql, conn);
            // Sets a 60-second limit, because a LIKE with a leading wildcard cannot use an index
            // seek and may scan the whole table.
            cmd.CommandTimeout = 60;
            for (var i = 0; i < terms.Count; i++)
                cmd.Parameters.AddWithValue($"@Term{i}", $"%{terms[i]}%");
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var code = reader.GetString(0).Trim();
                // Each code is stored in its original, dash and dot spellings, so "120-001-601"
                // also adds "120.001.601", and rows match whichever separator they use.
                codes.Add(code);
                codes.Add(code.Replace(".", "-"));
                codes.Add(code.Replace("-", "."));
            }

            if (codes.Count == 0) return null;
            // Single quotes are doubled because the codes become SQL literals rather than
            // parameters.
            return string.Join(",", codes.Select(c => $"'{c.Replace("'", "''")}'"));
        }

        /// <summary>
        /// Turkish letters are folded to ASCII before ToUpperInvariant, which would leave letters
        /// such as Ş or Ö unchanged. For example, "Şükrü Işık" becomes "SUKRU ISIK".
        /// </summary>
        private static string NormalizeTurkishName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            return name.Trim()
                .Replace("İ", "I").Replace("ı", "i")
                .Replace("Ö", "O").Replace("ö", "o")
                .Replace("Ü", "U").Replace("ü", "u")
                .Replace("Ş", "S").Replace("ş", "s")
                .Replace("Ğ", "G").Replace("ğ", "g")
                .Replace("Ç", "C").Replace("ç", "c")
                .ToUpperInvariant();
        }

        private static string NormalizeValretorCode(string valretorCode)
        {
            // Blank input comes back trimmed, or empty for null, without reaching the pattern
            // steps.
            if (string.IsNullOrWhiteSpace(valretorCode)) return valretorCode?.Trim() ?? "";
            // Trailing '*', '-' and '.' are removed first so that the patterns below can match
            // from start to end.
            var code = valretorCode.Trim().TrimEnd('*', '-', '.');
            // "103.01 : KAS-TL" gibi aciklama sonekini at, sadece kodu al
            var colonIdx = code.IndexOf(':');
            if (colonIdx > 0) code = code[..colonIdx].Trim();
            var normalized = code.Replace(".", "-");

            // Valretor: 120-001-601 → CYRIVIA: 120.01.0601
            var valretorMatch = Regex.Match(normalized, @"^(120|320)-(\d{3})-([A-Z0-9]{1,4})$", RegexOptions.IgnoreCase);
            if (valretorMatch.Success)
            {
                var prefix = valretorMatch.Groups[1].Value;
                var areaRaw = valretorMatch.Groups[2].Value;
                var branchRaw = valretorMatch.Groups[3].Value.PadLeft(4, '0');
                var area = areaRaw.TrimStart('0');
                if (area.Length < 2) area = area.PadLeft(2, '0');
                return $"{prefix}.{area}.{branchRaw}";
            }

            // Alan kodu zaten iki karakter (örn. 120-01-0601) → sadece nokta formatına çevir
            if (Regex.IsMatch(normalized, @"^(120|320)-\d{2}-[A-Z0-9]{4}$", RegexOptions.IgnoreCase))
                return normalized.Replace("-", ".");

            // Gerçek kod (120.02.1226, 102.006 vb.) → orijinal haliyle dön
            return code.Replace("-", ".");
        }

        /// <summary>
        /// Tries, in order, a direct city lookup, a corrected city name, a search of the address
        /// lines, and a numeric bkod prefix from 1 to 81. It falls back to "06", so the result is
        /// never null.
        /// </summary>
        private string? ResolveCityCodeAdvanced(string? sehr, string? adr1, string? adr2, string? adr3, string? bkod, Dictionary<string, string> cityCodeLookup, Dictionary<string, string>? branchCityLookup = null)
        {
            var cityCode = ResolveCityCode(sehr, cityCodeLookup);
            if (cityCode != null) return cityCode;

            var sehrStr = sehr?.Trim() ?? "";
            if (!string.IsNullOrEmpty(sehrStr) && CityNameCorrections.TryGetValue(sehrStr, out var correctedCity) && !string.IsNullOrEmpty(correctedCity))
            {
                cityCode = ResolveCityCode(correctedCity, cityCodeLookup);
                if (cityCode != null) return cityCode;
            }

            foreach (var addr in new[] { adr1, adr2, adr3 })
            {
                if (string.IsNullOrWhiteSpace(addr)) continue;
                var upper = addr.Trim().ToUpperInvariant();
                // The first lookup key found anywhere inside an address line wins, and the order
                // follows dictionary enumeration, so a short key can match inside a longer word.
                foreach (var kvp in cityCodeLookup)
                {
                    if (upper.Contains(kvp.Key.ToUpperInvariant()))
                    {
                        return kvp.Value;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(bkod))
            {
                var trimmed = bkod.Trim();
                var dashIdx = trimmed.IndexOf('-');
                var prefix = dashIdx > 0 ? trimmed[..dashIdx] : trimmed;
                // Accepts only one- or two-digit prefixes from 1 to 81, so "7-12" gives "07",
                // while "90" and "007" fall through to the default.
                if (prefix.Length <= 2 && int.TryParse(prefix, out var pv) && pv >= 1 && pv <= 81)
                {
                    return prefix.PadLeft(2, '0');
                }
            }

            return "06";
        }

        /// <summary>
        /// First tries the name uppercased with the current culture as a direct key. It then
        /// compares with Turkish capitals folded on both sides, so "İzmir" reaches a key stored as
        /// "IZMIR" even if the exact key is missing. That second pass is a linear scan over the
        /// lookup.
        /// </summary>
        private static string? ResolveCityCode(string? cityName, Dictionary<string, string> cityCodeLookup)
        {
            if (string.IsNullOrWhiteSpace(cityName)) return null;
            var key = cityName.Trim().ToUpper();
            if (cityCodeLookup.TryGetValue(key, out var code)) return code;

            key = key.Replace("İ", "I").Replace("Ş", "S").Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("Ğ", "G");
            foreach (var kvp in cityCodeLookup)
            {
                var normalizedKey = kvp.Key.Replace("İ", "I").Replace("Ş", "S").Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("Ğ", "G");
                if (normalizedKey == key)
                    return kvp.Value;
            }
            return null;
        }
    }
}
