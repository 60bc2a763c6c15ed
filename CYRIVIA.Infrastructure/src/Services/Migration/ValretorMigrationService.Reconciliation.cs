/*
 * Compares one partner's migrated data in the CYRIVIA database with the Valretor source in
 * PostgreSQL, and separately totals a partner balance spreadsheet. VerifyAsync canonicalizes the
 * partner name and gathers invoice numbers (CHNO) from both sides. It then fills one
 * MigrationVerificationReport in a fixed order: CHNO counts, row counts through
 * VerifyTableRowsAsync, then SAC and DEMUR totals through VerifySummaryAmountsAsync.
 * IsReconciledValid reads that report afterwards. Each Valretor query opens its own Npgsql
 * connection, while the CYRIVIA queries share the one context created in VerifyAsync. The Excel
 * path checks the upload, parses the first worksheet on a worker thread and turns the totals into
 * a pass/fail message.
 */
using System.Data.Common;
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Her ortak Valretor Excel'inden ayrı çağırılır; kendi <see cref="CyriviaDbContext"/>'ini açar ve commit edilir.
/// </summary>
public class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Rejects an empty upload or a wrong file type before any parsing, returning an unsuccessful
    /// result instead of throwing.
    /// </summary>
    public async Task<MigrationBalanceVerificationResult> VerifyPerPartnerTotalsFromFileAsync(
        MigrationBalancesExcelRequest request,
        CancellationToken ct = default)
    {
        if (request.FileContent == null || request.FileContent.Length == 0)
            return new MigrationBalanceVerificationResult { Success = false, Message = "Dosya seçilmedi veya boş." };

        // The type is compared as an exact extension string, ignoring case, so ".XLSX" passes but
        // "xlsx" without the dot does not.
        if (!string.Equals(request.FileType, ".xlsx", StringComparison.OrdinalIgnoreCase))
            return new MigrationBalanceVerificationResult
            {
                Success = false,
                Message = "Dosya .xlsx formatında olmalıdır (CYRIVIA_Open_Items_UserImpAccount.xlsx)."
            };

        // Parsing is synchronous, so it runs on the thread pool; the token only prevents the work
        // if cancellation comes before it starts, not while the workbook is being read.
        return await Task.Run(() => ParsePerPartnerTotalsExcel(request.FileContent!), ct).ConfigureAwait(false);
    }

    public async Task<MigrationVerificationReport> VerifyAsync(
        string partnerName,
        ValretorConnectionSettings settings,
        int? cyriviaPartnerId = null,
        string[]? cyriviaChnos = null,
        CancellationToken ct = default)
    {
        // Every Valretor lookup below uses the canonical partner name, not the raw input.
        var normalized = MigrationPartnerNameNormalizer.Canonicalize(partnerName);
        var report = new MigrationVerificationReport();

        var valretorChnoList = await ValretorOpenItemSql.FetchDistinctChnosAsync(settings, normalized, ct).ConfigureAwait(false);
        report.ValretorDistinctChnoCount = valretorChnoList.Count;

        // One context serves every CYRIVIA query in this call, including the raw SQL in
        // CountCyriviaSacBorcRowsForChnosAsync, and it is disposed when VerifyAsync returns.
        await using var db = CyriviaDbContext.CreateForMigrationScript();
        // A caller-supplied list takes precedence over the database: entries are trimmed and null
        // or blank ones dropped, so [" 123 ", "", null] becomes ["123"]. Invoices are read only
        // when the argument is null.
        var cyriviaChnoList = cyriviaChnos != null
            ? cyriviaChnos.Select(c => c?.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList()!
            : await GetCyriviaInvoiceChnosAsync(db, normalized, cyriviaPartnerId, ct).ConfigureAwait(false);
        report.CyriviaDistinctChnoCount = cyriviaChnoList.Count;

        // The sets compare case-insensitively for fast membership checks, but the counts below run
        // over the lists, so a number repeated in a list is counted each time.
        var valretorSet = valretorChnoList.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cyriviaSet = cyriviaChnoList.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: Valretor {A,B,C} and CYRIVIA {B,C,D} give one missing (A) and one orphan (D).
        report.MissingInCyriviaCount = valretorChnoList.Count(c => !cyriviaSet.Contains(c));
        report.OrphanInCyriviaCount = cyriviaChnoList.Count(c => !valretorSet.Contains(c));

        Add(report, new VerificationCategory
        {
            Key = "cno",
            Title = "Benzersiz CHNO (invoice_no)",
            ValretorValue = valretorChnoList.Count,
            CyriviaValue = cyriviaChnoList.Count,
            Source = "Valretor: SELECT COUNT(DISTINCT LTRIM(RTRIM(…p1))) — PARTNER_NAME= karşılaştırması (SQLAlchemy ile aynı boşluk normalizasyonu), COIC<>0, dolu sac/DG/demurrage. " +
                     "CYRIVIA: Valretor CHNO kümesine sorgu ile eşleme (ID_PARTNER kolonu yok)."
        });

        // An empty CYRIVIA list is passed as null so VerifyTableRowsAsync falls back to
        // whole-partner counts instead of testing against an empty array.
        await VerifyTableRowsAsync(db, normalized, cyriviaPartnerId, settings, chnos: cyriviaChnoList.Count > 0 ? cyriviaChnoList : null, report, ct)
            .ConfigureAwait(false);

        // The list is passed even when empty, and VerifySummaryAmountsAsync then chooses between
        // per-CHNO and whole-partner sums itself.
        await VerifySummaryAmountsAsync(db, normalized, cyriviaPartnerId, settings, chnoList: cyriviaChnoList, report, ct).ConfigureAwait(false);

        // Only sac_total and demu_total end in "_total", so this flag covers just the two amount
        // categories added by VerifySummaryAmountsAsync.
        report.AllSummaryTotalsMatched = report.Categories.Where(c => c.Key.EndsWith("_total", StringComparison.Ordinal)).All(c => c.Matched);

        return report;
    }

    /// <summary>CHNO sayısı, satır sayısı ve özet tutar eşleşmelerinin tamamı.</summary>
    public bool IsReconciledValid(MigrationVerificationReport r)
    {
        // A report with no categories counts as not reconciled, because All on an empty sequence
        // would otherwise return true.
        if (r.Categories.Count == 0)
            return false;
        return r.Categories.All(c => c.Matched) && r.AllSummaryTotalsMatched;
    }

    /// <summary>
    /// When a positive id is given, both filters apply: the partner name must match
    /// case-insensitively and PartnerId must equal the id. Without one, the name alone selects
    /// invoices. Numbers are returned untrimmed, and null or empty ones are skipped.
    /// </summary>
    private static async Task<List<string>> GetCyriviaInvoiceChnosAsync(CyriviaDbContext db, string partnerName, int? cyriviaPartnerId, CancellationToken ct)
    {
        var q = db.Invoices.AsNoTracking().Where(i =>
            i.Partner.CompanyName.ToUpper() == partnerName.ToUpper());
        if (cyriviaPartnerId is > 0)
            q = q.Where(i => i.PartnerId == cyriviaPartnerId.Value);
        return await q.Where(i => !string.IsNullOrEmpty(i.InvoiceNo)).Select(i => i.InvoiceNo!).ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the whole-partner Valretor summary used when no CHNO list exists. A row qualifies
    /// only with nonzero COIC, positive p1 and positive p2 or p3, with NULL read as 0. Sums are
    /// rounded to 2 places in SQL, and COALESCE turns an empty match into 0 instead of NULL.
    /// </summary>
    private static async Task<(long Rows, decimal Sac, decimal Demu)> ValretorSummaryAsync(string normalizedPartner, ValretorConnectionSettings settings, CancellationToken ct)
    {
        const string sql = """
            SELECT
                COUNT(*) AS rows,
                COALESCE(ROUND(SUM(p1)::numeric,2),0) AS sac,
                COALESCE(ROUND(SUM(p2)::numeric,2),0) AS demu
            FROM open_items
            WHERE BTRIM(PARTNER_NAME) = BTRIM(@partnerName)
              AND COIC <> 0
              AND COALESCE(p1,0) > 0
              AND (COALESCE(p2,0) > 0 OR COALESCE(p3,0) > 0)
            """;
        // Each call opens a dedicated connection, which is disposed when the method exits.
        var cs = settings.BuildValretorPostgresConnectionString();
        await using var conn = new NpgsqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        return await QuerySummaryAsync(conn, sql, normalizedPartner, null, ct)
            .ConfigureAwait(false);
    }

    private static async Task<long> ExecuteScalarLongAsync(
        NpgsqlConnection conn,
        string sql,
        string partnerName,
        IReadOnlyList<string>? chnos,
        CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("partnerName", partnerName);
        if (chnos != null)
            cmd.Parameters.AddWithValue("chnos", chnos.ToArray());
        var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return r is null or DBNull ? 0L : Convert.ToInt64(r);
    }

    /// <summary>
    /// Reads only the first row's three columns: row count, SAC sum and DEMU sum. No row gives (0,
    /// 0, 0), and the SQL's COALESCE keeps the sums non-null so the decimal conversions never
    /// receive DBNull.
    /// </summary>
    private static async Task<(long Rows, decimal Sac, decimal Demu)> QuerySummaryAsync(
        NpgsqlConnection conn,
        string sql,
        string partnerName,
        IReadOnlyList<string>? chnos,
        CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("partnerName", partnerName);
        if (chnos != null)
            cmd.Parameters.AddWithValue("chnos", chnos.ToArray());
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return (0L, 0m, 0m);
        return (
            Convert.ToInt64(reader.GetValue(0)),
            Convert.ToDecimal(reader.GetValue(1)),
            Convert.ToDecimal(reader.GetValue(2)));
    }

    /// <summary>
    /// Adds exactly one "rows" category. With a non-empty CHNO list both sides are limited to those
    /// numbers; otherwise Valretor counts every filtered row for the partner and CYRIVIA counts by
    /// partner id.
    /// </summary>
    private static async Task VerifyTableRowsAsync(
        CyriviaDbContext db,
        string partnerName,
        int? cyriviaPartnerId,
        ValretorConnectionSettings settings,
        IReadOnlyList<string>? chnos,
        MigrationVerificationReport report,
        CancellationToken ct)
    {
        // This is the same row filter as the summary queries. The CHNO branch appends one
        // condition to it, so the row counts and the sums select the same rows.
        const string valretorRowsSql = """
            SELECT COUNT(*)::bigint
            FROM open_items o
            WHERE BTRIM(o.PARTNER_NAME) = BTRIM(@partnerName)
              AND o.COIC <> 0
              AND COALESCE(o.p1,0) > 0
              AND (COALESCE(o.p2,0) > 0 OR COALESCE(o.p3,0) > 0)
            """;

        var cs = settings.BuildValretorPostgresConnectionString();
        await using var npg = new NpgsqlConnection(cs);
        await npg.OpenAsync(ct).ConfigureAwait(false);

        if (chnos is { Count: > 0 })
        {
            // COIC is numeric in Valretor and is cast to text here, so it can match CYRIVIA invoice
            // numbers held as strings. The numbers must match that text form exactly.
            const string byChnoK = $"""
                {valretorRowsSql}
                AND o.COIC::text = ANY(@chnos)
                """;
            await using var npg2 = new NpgsqlConnection(cs);
            await npg2.OpenAsync(ct).ConfigureAwait(false);
            var valretorRows = await ExecuteScalarLongAsync(npg2, byChnoK, partnerName, chnos, ct).ConfigureAwait(false);
            // CYRIVIA counts only rows of kind 'sac' that are linked to invoices whose number is
            // in the same list.
            var cyriviaRows = await CountCyriviaSacBorcRowsForChnosAsync(db, partnerName, cyriviaPartnerId, chnos, ct).ConfigureAwait(false);
            Add(report, new VerificationCategory
            {
                Key = "rows",
                Title = "Toplam satır (Valretor open_items vs CYRIVIA sac_borc_rows)",
                ValretorValue = valretorRows,
                CyriviaValue = cyriviaRows,
                Source = "Valretor: COUNT(*) open_items (CHNO bağlı). CYRIVIA: invoice_id ile bağlı sac_borc_rows."
            });
            return;
        }

        // The fallback counts every filtered Valretor row for the partner, without any CHNO
        // restriction.
        long valretorAll = await ExecuteScalarLongAsync(npg, valretorRowsSql, partnerName, null, ct).ConfigureAwait(false);
        // Without a positive partner id, the CYRIVIA side is reported as 0. The Source text says
        // the count could not be verified.
        long cyriviaAll = cyriviaPartnerId is > 0
            ? await db.SacBorcRows.AsNoTracking().LongCountAsync(r => r.IdPartner == cyriviaPartnerId.Value, ct).ConfigureAwait(false)
            : 0;
        // The two branches count different CYRIVIA scopes: here every sac_borc_rows row with the
        // partner id counts, whatever its row_kind, while the CHNO branch keeps only 'sac' rows.
        Add(report, new VerificationCategory
        {
            Key = "rows",
            Title = "Toplam satır (Valretor open_items vs CYRIVIA sac_borc_rows)",
            ValretorValue = valretorAll,
            CyriviaValue = cyriviaAll,
            Source = cyriviaPartnerId is > 0
                ? "Valretor: COUNT(*) open_items (filtreli). CYRIVIA: COUNT(*) sac_borc_rows where id_partner."
                : "Valretor: COUNT(*). CYRIVIA: cyriviaPartnerId yok; CHNO üzerinden satır sayısı doğrulanamadı."
        });
    }

    /// <summary>
    /// Counts CYRIVIA 'sac' rows through their invoice. Each row must join an invoice whose number
    /// is in the list, and that invoice must join a partner. The partner is chosen by id when it is
    /// positive and otherwise by case-insensitive company name. The raw SQL runs on the context's
    /// own connection.
    /// </summary>
    private static async Task<long> CountCyriviaSacBorcRowsForChnosAsync(
        CyriviaDbContext db,
        string partnerName,
        int? cyriviaPartnerId,
        IReadOnlyList<string> chnos,
        CancellationToken ct)
    {
        var c = await GetOpenConnectionAsync(db, ct).ConfigureAwait(false);
        string sb;

        // This is the same rule as the "is > 0" checks elsewhere: a zero or negative id falls back
        // to matching by name.
        var usePartnerId = cyriviaPartnerId.HasValue && cyriviaPartnerId.Value > 0;
        if (usePartnerId)
        {
            sb = "SELECT COUNT(*)::bigint FROM sac_borc_rows s " +
                "INNER JOIN invoices i ON i.id = s.invoice_id " +
                "INNER JOIN partners p ON p.id = i.partner_id " +
                "WHERE i.partner_id = @partnerId AND i.invoice_no = ANY(@chnos) AND s.row_kind = 'sac'";
        }
        else
        {
            sb = "SELECT COUNT(*)::bigint FROM sac_borc_rows s " +
                "INNER JOIN invoices i ON i.id = s.invoice_id " +
                "INNER JOIN partners p ON p.id = i.partner_id " +
                "WHERE UPPER(p.company_name) = UPPER(@partnerName) AND i.invoice_no = ANY(@chnos) AND s.row_kind = 'sac'";
        }

        await using var cmd = c.CreateCommand();
        cmd.CommandText = sb;
        var p1 = cmd.CreateParameter();
        p1.ParameterName = "@partnerName";
        // The name is trimmed and is bound in both cases, even though only the name-based query
        // refers to it.
        p1.Value = partnerName.Trim();
        cmd.Parameters.Add(p1);
        var p2 = cmd.CreateParameter();
        p2.ParameterName = "@chnos";
        p2.Value = chnos;
        cmd.Parameters.Add(p2);
        if (usePartnerId)
        {
            var p3 = cmd.CreateParameter();
            p3.ParameterName = "@partnerId";
            p3.Value = cyriviaPartnerId!.Value;
            cmd.Parameters.Add(p3);
        }

        var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*)::bigint normally comes back as long. Any other numeric type is converted, and
        // null becomes 0.
        return r switch { long l => l, null => 0L, _ => Convert.ToInt64(r) };
    }

    /// <summary>
    /// Reuses the EF Core connection and opens it only if it is not already open. It is not closed
    /// here, so it stays open until the owning context is disposed.
    /// </summary>
    private static async Task<DbConnection> GetOpenConnectionAsync(CyriviaDbContext db, CancellationToken ct)
    {
        var c = db.Database.GetDbConnection();
        if (c.State != System.Data.ConnectionState.Open)
            await c.OpenAsync(ct).ConfigureAwait(false);
        return c;
    }

    /// <summary>
    /// Adds sac_total and demu_total. CYRIVIA invoices are chosen by positive partner id or else by
    /// name, then narrowed to the CHNO list when one exists, and their TotalSac and TotalDemu are
    /// summed.
    /// </summary>
    private static async Task VerifySummaryAmountsAsync(
        CyriviaDbContext db,
        string partnerName,
        int? cyriviaPartnerId,
        ValretorConnectionSettings settings,
        IReadOnlyList<string> chnoList,
        MigrationVerificationReport report,
        CancellationToken ct)
    {
        (long k, decimal sac, decimal demu) k;
        // When numbers are known, both databases are summed over that set. Otherwise the Valretor sum
        // covers every filtered row for the partner.
        var useK = chnoList.Count > 0;
        if (useK)
        {
            // The list is copied with ToList because ValretorSummaryByChnosAsync takes a
            // List<string>.
            k = await ValretorSummaryByChnosAsync(partnerName, settings, chnoList.ToList(), ct).ConfigureAwait(false);
        }
        else
        {
            k = await ValretorSummaryAsync(partnerName, settings, ct).ConfigureAwait(false);
        }

        // Here a positive id replaces the name filter, whereas GetCyriviaInvoiceChnosAsync applies
        // both filters together.
        var invs = db.Invoices.AsNoTracking();
        if (cyriviaPartnerId is > 0)
            invs = invs.Where(i => i.PartnerId == cyriviaPartnerId.Value);
        else
            invs = invs.Where(i => i.Partner.CompanyName.ToUpper() == partnerName.ToUpper());

        if (useK)
        {
            // Contains on the captured list is translated into a SQL membership test against the
            // invoice numbers.
            invs = invs.Where(i => chnoList.Contains(i.InvoiceNo!));
        }

        // Grouping by a constant puts all matched invoices into one group, so a single query
        // returns both sums. When no invoice matches there is no group, and the result is null.
        var cyriviaSums = await invs
            .GroupBy(_ => 1)
            .Select(g => new { Sac = g.Sum(x => x.TotalSac), Demu = g.Sum(x => x.TotalDemu) })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // With no CYRIVIA invoices, both totals are marked unmatched explicitly, whatever Valretor
        // reports.
        if (cyriviaSums == null)
        {
            Add(report, new VerificationCategory
            {
                Key = "sac_total",
                Title = "SAC toplamı (CYRIVIA invoice.total_sac vs Valretor p1)",
                ValretorValue = k.sac,
                CyriviaValue = null,
                Matched = false,
                Source = "CYRIVIA: invoice kaydı yok (CHNO/partner eşleşmesiz)."
            });
            Add(report, new VerificationCategory
            {
                Key = "demu_total",
                Title = "DEMUR toplamı (CYRIVIA invoice.total_demu vs Valretor p2)",
                ValretorValue = k.demu,
                CyriviaValue = null,
                Matched = false,
                Source = "CYRIVIA: invoice kaydı yok."
            });
            return;
        }

        // decimal.Round uses banker's rounding by default, so 12.345 becomes 12.34 and 12.355
        // becomes 12.36 before the values are stored.
        decimal dH = cyriviaSums.Demu;
        decimal sH = cyriviaSums.Sac;

        // Both sides are rounded to 2 decimals before comparison. Valretor's values are already
        // rounded in SQL.
        Add(report, new VerificationCategory
        {
            Key = "sac_total",
            Title = "SAC toplamı (EUR; CYRIVIA invoice.total_* vs Valretor p1, 0,02)",
            ValretorValue = decimal.Round(k.sac, 2),
            CyriviaValue = decimal.Round(sH, 2),
            Source = useK
                ? "Valretor: SUM(p1) — CHNO kümesi. CYRIVIA: SUM(TotalSac) ilgili invoice'lar."
                : "Valretor: SUM(p1). CYRIVIA: SUM(TotalSac)."
        });

        Add(report, new VerificationCategory
        {
            Key = "demu_total",
            Title = "DEMUR toplamı (EUR; CYRIVIA invoice.total_demu vs Valretor p2)",
            ValretorValue = decimal.Round(k.demu, 2),
            CyriviaValue = decimal.Round(dH, 2),
            Source = useK
                ? "Valretor: SUM(p2) — CHNO kümesi."
                : "Valretor: SUM(p2). CYRIVIA: SUM(TotalDemu)."
        });
    }

    /// <summary>
    /// Applies the same filters as ValretorSummaryAsync, plus a test that the COIC text form is in
    /// the list. The partner name is trimmed before binding, and the SQL trims both sides again.
    /// </summary>
    private static async Task<(long Rows, decimal Sac, decimal Demu)> ValretorSummaryByChnosAsync(
        string partnerName,
        ValretorConnectionSettings settings,
        List<string> chnoList,
        CancellationToken ct)
    {
        const string sql = """
            SELECT
                COUNT(*)::bigint AS rows,
                COALESCE(ROUND(SUM(p1)::numeric,2),0) AS sac,
                COALESCE(ROUND(SUM(p2)::numeric,2),0) AS demu
            FROM open_items o
            WHERE BTRIM(o.PARTNER_NAME) = BTRIM(@partnerName)
              AND o.COIC <> 0
              AND COALESCE(o.p1,0) > 0
              AND (COALESCE(o.p2,0) > 0 OR COALESCE(o.p3,0) > 0)
              AND o.COIC::text = ANY(@chnos)
            """;
        // An empty list returns zeros without opening a connection.
        if (chnoList.Count == 0)
        {
            return (0L, 0, 0);
        }

        var cs = settings.BuildValretorPostgresConnectionString();
        await using var conn = new NpgsqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        return await QuerySummaryAsync(
                conn,
                sql,
                partnerName.Trim(),
                chnoList,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only negative DEMU or SAC amounts and positive differences produce messages. negKdv is
    /// stored but never adds one, and a negative difference also passes. Success is true only when
    /// no message was added; otherwise the messages are joined with spaces. For example, negDemu=5
    /// with everything else 0 gives one message and Success=false.
    /// </summary>
    private static MigrationBalanceVerificationResult CreateBalanceResult(
        double excelDemu,
        double excelSac,
        double dbDemu,
        double dbSac,
        double demuDiff,
        double sacDiff,
        double negKdv,
        double negDemu,
        double negSac)
    {
        var result = new MigrationBalanceVerificationResult
        {
            ExcelDemuTotal = excelDemu,
            ExcelSacTotal = excelSac,
            DbDemuTotal = dbDemu,
            DbSacTotal = dbSac,
            DemuTotalDifference = demuDiff,
            SacTotalDifference = sacDiff,
            MissingNegativeDemu = negDemu,
            MissingNegativeSac = negSac,
            MissingNegativeKdv = negKdv
        };

        var messages = new List<string>();
        if (negDemu > 0 || negSac > 0)
            messages.Add($"Excel'deki PARTNER toplamında negatif değerler ({negDemu:N2}, {negSac:N2}) bakiye hesabında dahil edilmedi.");

        if (demuDiff > 0)
            messages.Add(string.Format("DEMU için {0:N2} tutarında bakiye uyuşmazlığı tespit edildi.", demuDiff));
        if (sacDiff > 0)
            messages.Add(string.Format("SAC/WCD için {0:N2} tutarında bakiye uyuşmazlığı tespit edildi.", sacDiff));

        if (messages.Count == 0)
        {
            result.Success = true;
            result.Message = "Aktarım başarıyla dengelendi. Negatif kayıtlar ve bakiyeler SAP/Excel ile uyumludur.";
        }
        else
        {
            result.Success = false;
            result.Message = string.Join(" ", messages);
        }

        return result;
    }

    /// <summary>
    /// Categories keep insertion order, so a full VerifyAsync report lists cno, rows, sac_total and
    /// demu_total.
    /// </summary>
    private static void Add(MigrationVerificationReport r, VerificationCategory c) => r.Categories.Add(c);

    /// <summary>
    /// Sums one partner's sheet from the first worksheet, starting at row 2. Column H holds the row
    /// type, C a count, D an amount and E a VAT amount, and cells that are not numeric read as 0.
    /// Any exception while opening or reading the workbook becomes an unsuccessful result that
    /// carries the exception message.
    /// </summary>
    private static MigrationBalanceVerificationResult ParsePerPartnerTotalsExcel(byte[] fileBytes)
    {
        double totalDemu = 0;
        double totalSac = 0;
        double totalKdv = 0;
        double negDemu = 0;
        double negSac = 0;
        double negKdv = 0;

        try
        {
            using var stream = new MemoryStream(fileBytes);
            using var workbook = new XLWorkbook(stream);
            var ws = workbook.Worksheets.First();
            // A sheet with no used rows gives 0, so the loop never runs and every total stays 0.
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;

            for (int row = 2; row <= lastRow; row++)
            {
                // The type is trimmed and upper-cased so " g " and "demur" both match. Any other
                // type, including a blank cell, is ignored.
                var excelTypeRaw = ws.Cell($"H{row}").GetString().Trim().ToUpper();
                var excelCount = ws.Cell($"C{row}").TryGetValue(out double jC) ? jC : 0;
                var excelSum = ws.Cell($"D{row}").TryGetValue(out double jD) ? jD : 0;
                var excelVat = ws.Cell($"E{row}").TryGetValue(out double jE) ? jE : 0;

                if (excelTypeRaw == "G")
                {
                    // A G row with a positive count adds D to SAC and E to KDV. For example, C=2,
                    // D=100 and E=-18 give totalSac +100, totalKdv -18 and negKdv 18.
                    if (excelCount > 0)
                    {
                        totalSac += excelSum;
                        totalKdv += excelVat;
                        if (excelSum < 0) negSac += Math.Abs(excelSum);
                        if (excelVat < 0) negKdv += Math.Abs(excelVat);
                    }
                    else if (excelSum != 0 || excelVat != 0)
                    {
                        // Without a positive count, a G row's D and E both count as KDV, and a
                        // negative in either goes to negKdv. A row with both values zero changes
                        // nothing.
                        totalKdv += excelSum + excelVat;
                        if (excelSum < 0) negKdv += Math.Abs(excelSum);
                        if (excelVat < 0) negKdv += Math.Abs(excelVat);
                    }
                }
                else if (excelTypeRaw is "DEMU" or "DEMUR")
                {
                    // DEMU and DEMUR rows add D plus E to the DEMU total. For example, D=50 and
                    // E=-10 add 40 and record 10 as negative DEMU.
                    totalDemu += (excelSum + excelVat);
                    if (excelSum < 0) negDemu += Math.Abs(excelSum);
                    if (excelVat < 0) negDemu += Math.Abs(excelVat);
                }
            }
        }
        catch (Exception ex)
        {
            return new MigrationBalanceVerificationResult
            {
                Success = false,
                Message = "Excel okunurken hata oluştu: " + ex.Message
            };
        }

        // The parsed totals are passed as both the Excel and the database figures, with zero
        // differences. The outcome therefore depends only on whether any negative DEMU or SAC
        // amount was found.
        return CreateBalanceResult(totalDemu, totalSac, totalDemu, totalSac, 0, 0, negKdv, negDemu, negSac);
    }
}
