/*
 * Reads invoice lookup data from the legacy database with raw SqlClient queries and turns legacy
 * codes into target values for the migration. GetValretorEfatSicilAsync queries e-invoice records
 * in parameterised batches and keys them by invoice number. LoadIrsfatLookupAsync loads the whole
 * DB_IRSFAT table into an invoice-number map, adding several key spellings per row. The Map
 * methods translate status, scenario and type text, with fixed fallbacks for blank or unknown
 * input. ResolveValretorChnos searches account codes by partner name and falls back to the
 * caller's codes. Each method opens and disposes its own connection, and the only shared state is
 * the static CityNameCorrections table.
 */
using System.Data;
using System.Linq;
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// VALRETOR DB'den EFAT_SICIL tablosundan fatura durum bilgilerini toplu çeker.
    /// KNUM → {UUID, DURUM, YIL, SERI} lookup dict'i döner.
    /// </summary>
    private async Task<Dictionary<string, CYRIVIA.Application.DTOs.Migration.ValretorEfatSicilDto>> GetValretorEfatSicilAsync(CYRIVIA.Application.DTOs.Migration.ValretorConnectionSettings settings, List<string> knumKeys, CancellationToken ct)
    {
        var result = new Dictionary<string, CYRIVIA.Application.DTOs.Migration.ValretorEfatSicilDto>();
        // An empty key list returns an empty map without opening a connection.
        if (knumKeys.Count == 0) return result;

        var connStr = settings.GetConnectionString();
        try
        {
            using var connection = new Microsoft.Data.SqlClient.SqlConnection(connStr);
            await connection.OpenAsync(ct);

            // Chunk: 500'lük gruplar halinde sorgu at
            foreach (var chunk in knumKeys.Chunk(500))
            {
                // Each batch of up to 500 keys gets its own command with parameters @k0 to @k499,
                // which keeps the parameter count well under SQL Server's limit of 2100 per
                // command.
                var paramList = chunk.Select((_, i) => $"@k{i}").ToList();
                // ISNULL gives every column except EFS_KNUM a non-null default, so the reader
                // never hands Convert.ToInt64 a DBNull for EFS_SERI.
                var sql = $@"SELECT EFS_KNUM, ISNULL(EFS_KOD,'') AS EFS_KOD,
                    ISNULL(EFS_YIL,'') AS EFS_YIL, ISNULL(EFS_SERI,0) AS EFS_SERI,
                    ISNULL(EFS_UUID,'') AS EFS_UUID,
                    ISNULL(EFS_DURUM,'') AS EFS_DURUM, ISNULL(EFS_KONAY,'') AS EFS_KONAY,
                    ISNULL(EFS_TURU,'') AS EFS_TURU, ISNULL(EFS_TIPI,'') AS EFS_TIPI,
                    ISNULL(EFS_TIPDET,'') AS EFS_TIPDET
                    FROM EFAT_SICIL WITH (NOLOCK)
                    WHERE EFS_KNUM IN ({string.Join(",", paramList)})";

                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, connection);
                cmd.CommandTimeout = 120;
                for (int i = 0; i < chunk.Length; i++)
                    cmd.Parameters.AddWithValue($"@k{i}", chunk[i]);

                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var dto = new CYRIVIA.Application.DTOs.Migration.ValretorEfatSicilDto
                    {
                        EFS_KNUM = reader["EFS_KNUM"]?.ToString() ?? "",
                        EFS_KOD = reader["EFS_KOD"]?.ToString() ?? "",
                        EFS_YIL = reader["EFS_YIL"]?.ToString() ?? "",
                        EFS_SERI = Convert.ToInt64(reader["EFS_SERI"]),
                        EFS_UUID = reader["EFS_UUID"]?.ToString() ?? "",
                        EFS_DURUM = reader["EFS_DURUM"]?.ToString() ?? "",
                        EFS_KONAY = reader["EFS_KONAY"]?.ToString() ?? "",
                        EFS_TURU = reader["EFS_TURU"]?.ToString() ?? "",
                        EFS_TIPI = reader["EFS_TIPI"]?.ToString() ?? "",
                        EFS_TIPDET = reader["EFS_TIPDET"]?.ToString() ?? "",
                    };
                    // Rows are keyed by dto.TrimmedKnum, and TryAdd keeps the first row read for a
                    // key while later rows with the same key are dropped.
                    result.TryAdd(dto.TrimmedKnum, dto);
                }
            }
        }
        catch (Exception)
        {
            // The exception is rethrown with its stack intact, so a failed query or connection
            // reaches the caller and no partial map is returned.
            throw;
        }
        return result;
    }


    /// VALRETOR DB_IRSFAT'tan fatura→şube/kod lookup tablosu oluşturur.
    /// Dönüş: {knum_key → (VALRETOR_SUBE, VALRETOR_KOD_NUM)}
    
    private async Task<Dictionary<string, (string? Sube, string? KodNum)>> LoadIrsfatLookupAsync(
        CYRIVIA.Application.DTOs.Migration.ValretorConnectionSettings settings, CancellationToken ct)
    {
        // Keys compare case-insensitively, so "s123" and "S123" hit the same entry.
        var result = new Dictionary<string, (string?, string?)>(StringComparer.OrdinalIgnoreCase);
        var connStr = settings.GetConnectionString();
        
        try
        {
            using var connection = new Microsoft.Data.SqlClient.SqlConnection(connStr);
            await connection.OpenAsync(ct);
            
            // There is no WHERE clause, so every row of DB_IRSFAT is read in one pass under the
            // 120-second timeout.
            var sql = "SELECT RTRIM(IRFT_KOD_NUM) AS IRFT_KOD_NUM, RTRIM(IRFT_FTNO) AS IRFT_FTNO FROM DB_IRSFAT WITH (NOLOCK)";
            
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, connection);
            cmd.CommandTimeout = 120;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            
            while (await reader.ReadAsync(ct))
            {
                var kodNum = reader["IRFT_KOD_NUM"]?.ToString()?.Trim() ?? "";
                var ftno = reader["IRFT_FTNO"]?.ToString()?.Trim() ?? "";
                
                // Rows with a blank code or invoice number are skipped. Every other row adds at
                // least one entry, even when neither branch nor code can be derived.
                if (string.IsNullOrWhiteSpace(kodNum) || string.IsNullOrWhiteSpace(ftno)) continue;
                
                // FTNO norm key
                var ftnoKey = ftno.StartsWith('E') ? "S" + ftno[1..] : ftno;
                
                // The main key replaces a leading 'E' on the invoice number with 'S', so "E123" is
                // stored as "S123". The code is then split into either a branch or a code number,
                // never both.
                string? sube = null, kodNumVal = null;
                
                // Only codes longer than one character that start with '2' are split. The rest
                // after the '2' becomes the branch when it begins with S3, A0 or A1, for example
                // "2A0105" gives branch "A0105", and otherwise becomes the code number, for
                // example "2X77" gives "X77".
                if (kodNum.Length > 1 && kodNum[0] == '2')
                {
                    var suffix = kodNum[1..];
                    if (suffix.StartsWith("S3", StringComparison.OrdinalIgnoreCase) ||
                        suffix.StartsWith("A0", StringComparison.OrdinalIgnoreCase) ||
                        suffix.StartsWith("A1", StringComparison.OrdinalIgnoreCase))
                    {
                        sube = suffix;
                    }
                    else
                    {
                        kodNumVal = suffix;
                    }
                }
                
                // TryAdd keeps the first row for a key, so later rows with the same normalised
                // number do not overwrite it.
                result.TryAdd(ftnoKey, (sube, kodNumVal));
                
                // Invoice numbers with a leading 'E' also get alias keys. "E123" adds "123" and
                // "S2123" next to "S123", while "ES45" adds only "S45", because the stripped form
                // already starts with 'S'.
                if (ftno.StartsWith('E') && ftno.Length > 1)
                {
                    var stripped = ftno[1..];
                    result.TryAdd(stripped, (sube, kodNumVal));
                    if (stripped.Length > 1 && !stripped.StartsWith('S'))
                    {
                        result.TryAdd("S2" + stripped, (sube, kodNumVal));
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
        
        return result;
    }


    /// <summary>K-EINV: VALRETOR DURUM → EFatInvoice.Status</summary>
    private string? MapEInvoiceStatus(string? valretorDurum)
    {
        // A blank status gives null instead of a status string.
        if (string.IsNullOrWhiteSpace(valretorDurum)) return null;
        // Known long or one-letter codes map to English status names. Any other value is returned
        // trimmed, in its original case.
        return valretorDurum.Trim().ToUpper() switch
        {
            "GONDERILDI" or "G" => "Sent",
            "KABUL" or "K" => "Accepted",
            "RED" or "R" => "Rejected",
            "IPTAL" or "I" => "Cancelled",
            "HATA" or "H" => "Error",
            _ => valretorDurum.Trim()
        };
    }

    /// <summary>K-EINV: VALRETOR TURU → CYRIVIA EInvoiceScenario</summary>
    private CYRIVIA.Domain.Entities.MDM.EInvoiceScenario MapEInvoiceScenario(string? valretorTuru)
    {
        // Blank input and any unlisted value both fall back to Ticari.
        if (string.IsNullOrWhiteSpace(valretorTuru)) return CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.Ticari;
        return valretorTuru.Trim().ToUpper() switch
        {
            "TICARIFATURA" => CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.Ticari,
            "TEMELFATURA" => CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.Temel,
            "IHRACAT" => CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.Ihracat,
            "YOLCUBERABERI" => CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.YolcuBeraberi,
            _ => CYRIVIA.Domain.Entities.MDM.EInvoiceScenario.Ticari
        };
    }

    /// <summary>K-EINV: VALRETOR TIPI → CYRIVIA InvoiceType string</summary>
    private string MapInvoiceTypeCode(string? valretorTipi)
    {
        // Listed types map to themselves in upper case. Blank and unknown types both become
        // "SATIS".
        if (string.IsNullOrWhiteSpace(valretorTipi)) return "SATIS";
        return valretorTipi.Trim().ToUpper() switch
        {
            "SATIS" => "SATIS",
            "IADE" => "IADE",
            "TEVKIFAT" => "TEVKIFAT",
            "ISTISNA" => "ISTISNA",
            "OZELMATRAH" => "OZELMATRAH",
            "IHRACKAYITLI" => "IHRACKAYITLI",
            _ => "SATIS"
        };
    }

    /// <summary>
    /// VALRETOR DB_CARI_SICIL'de partner adıyla arayıp tüm ilgili cari kodları (CHNO) bulur.
    /// Birden fazla şube/CHNO olabilir (ör. 120.01, 120.02, 120.03).
    /// </summary>
    private static async Task<List<string>> ResolveValretorChnos(string connStr, string partnerName, string[] cyriviaChnos, CancellationToken ct)
    {
        var result = new List<string>();
        try
        {
            // Partner adını kelimelere ayır — her kelime ayrı LIKE ile aranır
            var words = partnerName.Split(new[] { ' ', '.', ',', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 3).Take(1).ToList();
            // Take(1) keeps only the first word of three or more characters, so the WHERE clause
            // below holds a single LIKE. For "AB Demir Ltd.", "AB" is too short and "Demir" is
            // used. If no word qualifies, the caller's codes are returned unchanged.
            if (words.Count == 0) return cyriviaChnos.ToList(); // arama yapamıyorsak mevcut CHNO'ları kullan

            // Birinci kelimeyi kullan (en ayırt edici)
            var searchTerms = words.Select((w, i) => $"UPPER(CS_ADI) LIKE UPPER(@w{i})");
            var where = string.Join(" AND ", searchTerms);

            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
            await conn.OpenAsync(ct);

            // The word is passed as a parameter wrapped in % on both sides, and results are
            // limited to codes starting with 120 or 320.
            var sql = $"SELECT DISTINCT RTRIM(CS_NUM) FROM DB_CARI_SICIL WITH (NOLOCK) WHERE {where} AND (CS_NUM LIKE '120%' OR CS_NUM LIKE '320%')";
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn);
            cmd.CommandTimeout = 30;
            for (int i = 0; i < words.Count; i++)
                cmd.Parameters.AddWithValue($"@w{i}", $"%{words[i]}%");
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (!reader.IsDBNull(0))
                {
                    var cs = reader.GetString(0).Trim();
                    if (!string.IsNullOrWhiteSpace(cs))
                    {
                        result.Add(cs);
                        // VALRETOR format variations:
                        // "120.01:h2" → also match "120.01" (strip :h2)
                        // "120-01" → also match "120.01" (dash→dot variation)
                        var colonIdx = cs.IndexOf(':');
                        // A suffix after a colon is cut off as an extra entry, so "120.01:h2"
                        // yields both "120.01:h2" and "120.01".
                        var baseCs = colonIdx > 0 ? cs[..colonIdx].Trim() : cs;
                        if (baseCs != cs && !string.IsNullOrWhiteSpace(baseCs))
                            result.Add(baseCs);
                        
                        // Also add with different separators
                        var dashVariant = cs.Replace("-", ".");
                        // Dashes are also turned into dots, so "120-01" adds "120.01". Because
                        // variants from different rows are not deduplicated, the list can contain
                        // repeats.
                        if (dashVariant != cs) result.Add(dashVariant);
                        var dotVariant = baseCs.Replace("-", ".");
                        // The dotted base form is added only when it differs from both the base
                        // and the dash variant, which avoids adding the same string twice from one
                        // row.
                        if (dotVariant != baseCs && dotVariant != dashVariant) result.Add(dotVariant);
                    }
                }
            }
        }
        catch { }
        // The empty catch above swallows any failure, so a database error and a search with no
        // matches both end with the caller's codes.
        return result.Count > 0 ? result : cyriviaChnos.ToList(); // fallback: mevcut CHNO
    }

    // ════════════════════════════════════════════════════════════════
    // YARDIMCI	

    private static string FormatCompRow(string label, int kAdet, decimal kBorc, decimal kAlacak,
        int hAdet, decimal hBorc, decimal hAlacak, int colTip, int colNum, int colAmt)
    {
        // The row is built as the label, then count, debit and credit for the k side, then the
        // same three for the h side, then h minus k for each. For example, kAdet 3 and hAdet 5
        // give a count difference of 2. Amounts use "N2" in the current culture, and PadLeft does
        // not truncate, so a value wider than its column pushes the following columns right.
        string Num(int v, int w) => v.ToString().PadLeft(w);
        string Amt(decimal v, int w) => v.ToString("N2").PadLeft(w);
        return label.PadRight(colTip) +
            Num(kAdet, colNum) + Amt(kBorc, colAmt) + Amt(kAlacak, colAmt) +
            Num(hAdet, colNum) + Amt(hBorc, colAmt) + Amt(hAlacak, colAmt) +
            Num(hAdet - kAdet, colNum) + Amt(hBorc - kBorc, colAmt) + Amt(hAlacak - kAlacak, colAmt);
    }

    /// <summary>
    /// Lookups ignore case, so the "konya" entry also matches "KONYA". Entries that map to an empty
    /// string mark names that are not Turkish cities, such as foreign places or "MERKEZ", rather
    /// than spelling fixes.
    /// </summary>
    private static readonly Dictionary<string, string> CityNameCorrections = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AKARA"]="ANKARA",["ANAKARA"]="ANKARA",["ANAKRA"]="ANKARA",
        ["İSTANBL"]="İSTANBUL",["İSTANBUŞ"]="İSTANBUL",
        ["İSTANVUL"]="İSTANBUL",["İSTNABUL"]="İSTANBUL",
        ["ANATALYA"]="ANTALYA",["ANATLYA"]="ANTALYA",
        ["GAZİATNEP"]="GAZİANTEP",["AFYON"]="AFYONKARAHİSAR",
        ["K.MARAŞ"]="KAHRAMANMARAŞ",["konya"]="KONYA",
        // Yurtdışı / garbage → İlçe'ye düşür
        ["MERKEZ"]="",["ASLANBEY"]="",["ALMATY"]="",["BOGOTA"]="",
        ["FRANKFURT"]="",["JOHANNESBURG"]="",["CONSTANTA"]="",["Seoul"]="",
        ["LEFKOŞA"]="",["SILVERWATER"]="",["GEORGİA"]="",["GOSSELIES"]="",
        ["BURGHASLACH"]="",["RUBBENSLAAN"]="",["Hwaseong-si"]="",["INCHEON"]="",
        ["Yongin City"]="",["NJ"]="",["Nova Gradiska"]="",
    };
}
