/*
 * Reads rows from the legacy SQL Server source into migration DTOs, both for the selection-dialog
 * lists and for the migration steps. Every reader goes through ReadValretorAsync, which opens its
 * own connection per call, runs one parameterised command and hands each row to a mapping lambda.
 * Most mappers read by ordinal, so each SELECT list must keep the column order its mapper indexes.
 * Paged readers page on the server with OFFSET/FETCH. The two tables read with SELECT * are paged
 * in memory and mapped through column-name discovery instead of fixed ordinals. The balance reader
 * is the only one that also opens the target EF Core context, to join legacy codes to migrated
 * business partners.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR source readers: the selection-dialog lists and the row sources of the migrations.
/// </summary>
public partial class ValretorMigrationService
{
    /// <summary>
    /// WHERE fragment spliced into the customer query as text, not bound as a parameter. It keeps
    /// codes that start with 120 or 320 followed by a dash or a dot and that contain two dashes or
    /// two dots. So 120-01-005 passes, while 120-01 or 120.01-005 do not.
    /// </summary>
    private const string CustomerSupplierFilter =
        "(CS_NUM LIKE '120-%' OR CS_NUM LIKE '120.%' OR CS_NUM LIKE '320-%' OR CS_NUM LIKE '320.%') AND (CS_NUM LIKE '%-%-%' OR CS_NUM LIKE '%.%.%')";

    /// <summary>
    /// Shared reader behind every query in this class. It takes the SQL, a row mapper and optional
    /// (name, value) pairs, and returns every row mapped in reader order. An empty result gives an
    /// empty list, never null.
    /// </summary>
    private static async Task<List<T>> ReadValretorAsync<T>(ValretorConnectionSettings settings, string sql,
        Func<SqlDataReader, T> map, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        var list = new List<T>();
        await using var connection = new SqlConnection(settings.GetConnectionString());
        await connection.OpenAsync(ct);
        // Allows 300 seconds per command instead of the SqlCommand default of 30, since these
        // queries can scan whole legacy tables.
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 300 };
        // AddWithValue infers the SQL type from the boxed CLR value. Each name must match a
        // placeholder that the caller actually put into the SQL text.
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        // The await using declarations dispose the reader, then the command, then the connection,
        // in reverse order. The connection is never reused across calls.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(map(reader));
        // The whole result is held in memory before returning. Callers that page in memory rely on
        // this.
        return list;
    }

    /// <summary>
    /// Server-side paging: OFFSET/FETCH needs the ORDER BY, and ordering by STK_STNO keeps pages
    /// stable. With skip 200 and take 100 this returns rows 201 to 300. The mapper's ordinals 0 to
    /// 35 must stay aligned with the column list.
    /// </summary>
    public Task<List<ValretorProductDto>> GetValretorProductsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default) =>
        ReadValretorAsync(settings, @"
            SELECT STK_FIRMA_STNO, STK_FIRMA, STK_STNO, STK_STADI, STK_KSTNO, STK_KADI, STK_BIRIM, STK_GRUP, STK_BOLUM,
                   STK_KDVY, STK_OTVY, STK_PARA, STK_LFIY, STK_FIY1, STK_FIY2, STK_FIY3, STK_FIY4,
                   STK_TSE, STK_TSEK, STK_UIZIN, STK_KOLI_ICI, STK_PAKET_ICI, STK_EN, STK_BOY, STK_YUK, STK_BRUT, STK_NET,
                   STK_RAF, STK_ACIK1, STK_ACIK2, STK_ACIK3, STK_ACIK4, STK_ACIK5, STK_LIMIT, STK_BCNO, STK_KBCNO
            FROM DB_STOKLAR
            ORDER BY STK_STNO
            OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY", r => new ValretorProductDto
        {
            STK_FIRMA_STNO = SafeGetString(r, 0), STK_FIRMA = SafeGetString(r, 1), STK_STNO = SafeGetString(r, 2),
            STK_STADI = SafeGetString(r, 3), STK_KSTNO = SafeGetString(r, 4), STK_KADI = SafeGetString(r, 5),
            STK_BIRIM = SafeGetString(r, 6), STK_GRUP = SafeGetString(r, 7), STK_BOLUM = SafeGetString(r, 8),
            STK_KDVY = SafeGetDecimal(r, 9), STK_OTVY = SafeGetDecimal(r, 10), STK_PARA = SafeGetString(r, 11),
            STK_LFIY = SafeGetDecimal(r, 12), STK_FIY1 = SafeGetDecimal(r, 13), STK_FIY2 = SafeGetDecimal(r, 14),
            STK_FIY3 = SafeGetDecimal(r, 15), STK_FIY4 = SafeGetDecimal(r, 16),
            STK_TSE = SafeGetString(r, 17), STK_TSEK = SafeGetString(r, 18), STK_UIZIN = SafeGetString(r, 19),
            STK_KOLI_ICI = SafeGetDecimal(r, 20), STK_PAKET_ICI = SafeGetDecimal(r, 21), STK_EN = SafeGetDecimal(r, 22),
            STK_BOY = SafeGetDecimal(r, 23), STK_YUK = SafeGetDecimal(r, 24), STK_BRUT = SafeGetDecimal(r, 25),
            STK_NET = SafeGetDecimal(r, 26), STK_RAF = SafeGetString(r, 27), STK_ACIK1 = SafeGetString(r, 28),
            STK_ACIK2 = SafeGetString(r, 29), STK_ACIK3 = SafeGetString(r, 30), STK_ACIK4 = SafeGetString(r, 31),
            STK_ACIK5 = SafeGetString(r, 32), STK_LIMIT = SafeGetDecimal(r, 33), STK_BCNO = SafeGetString(r, 34),
            STK_KBCNO = SafeGetString(r, 35)
        }, ct, ("@Skip", skip), ("@Take", take));

    /// <summary>
    /// Only accounts passing CustomerSupplierFilter are listed, paged by CS_NUM. The price-list and
    /// due-day columns are read as decimals and cast to int, which truncates toward zero, so 2.9
    /// becomes 2.
    /// </summary>
    public Task<List<ValretorCustomerDto>> GetValretorCustomersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default) =>
        ReadValretorAsync(settings, $@"
            SELECT CS_NUM, CS_ADI, CS_ADR1, CS_ADR2, CS_ADR3, CS_ILCE, CS_SEHR, CS_ULKE, CS_VD, CS_VN,
                   CS_TEL, CS_GSM, CS_FAX, CS_MAIL, CS_BKOD, CS_FIY1, CS_FIY2, CS_VADE_GUN, CS_OZKOD1, CS_IPTAL,
                   CS_BANKA1, CS_HESAP1, CS_BANKA2, CS_HESAP2, CS_BANKA3, CS_HESAP3, CS_BANKA4, CS_HESAP4,
                   CS_BANKA5, CS_HESAP5, CS_NOT1
            FROM DB_CARI_SICIL
            WHERE {CustomerSupplierFilter}
            ORDER BY CS_NUM
            OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY", r => new ValretorCustomerDto
        {
            CS_NUM = SafeGetString(r, 0), CS_ADI = SafeGetString(r, 1), CS_ADR1 = SafeGetString(r, 2),
            CS_ADR2 = SafeGetString(r, 3), CS_ADR3 = SafeGetString(r, 4), CS_ILCE = SafeGetString(r, 5),
            CS_SEHR = SafeGetString(r, 6), CS_ULKE = SafeGetString(r, 7), CS_VD = SafeGetString(r, 8),
            CS_VN = SafeGetString(r, 9), CS_TEL = SafeGetString(r, 10), CS_GSM = SafeGetString(r, 11),
            CS_FAX = SafeGetString(r, 12), CS_MAIL = SafeGetString(r, 13), CS_BKOD = SafeGetString(r, 14),
            CS_FIY1 = (int)SafeGetDecimal(r, 15), CS_FIY2 = (int)SafeGetDecimal(r, 16), CS_VADE_GUN = (int)SafeGetDecimal(r, 17),
            CS_OZKOD1 = SafeGetString(r, 18), CS_IPTAL = SafeGetString(r, 19),
            CS_BANKA1 = SafeGetString(r, 20), CS_HESAP1 = SafeGetString(r, 21), CS_BANKA2 = SafeGetString(r, 22),
            CS_HESAP2 = SafeGetString(r, 23), CS_BANKA3 = SafeGetString(r, 24), CS_HESAP3 = SafeGetString(r, 25),
            CS_BANKA4 = SafeGetString(r, 26), CS_HESAP4 = SafeGetString(r, 27), CS_BANKA5 = SafeGetString(r, 28),
            CS_HESAP5 = SafeGetString(r, 29), CS_NOT1 = SafeGetString(r, 30)
        }, ct, ("@Skip", skip), ("@Take", take));

    /// <summary>
    /// Unpaged, so the full group table is read on each call.
    /// </summary>
    public Task<List<ValretorGroupDto>> GetValretorGroupsAsync(ValretorConnectionSettings settings, CancellationToken ct = default) =>
        ReadValretorAsync(settings, "SELECT PKOD, PADI FROM DB_GRUPLAR ORDER BY PKOD",
            r => new ValretorGroupDto { PKOD = SafeGetString(r, 0), PADI = SafeGetString(r, 1) }, ct);

    /// <summary>
    /// Null and blank group numbers are dropped. MAX picks one group name when rows of the same
    /// number disagree, and COUNT(*) becomes RecordCount through the decimal reader and an int
    /// cast.
    /// </summary>
    public Task<List<ValretorProductionGroupDto>> GetValretorProductionGroupsAsync(ValretorConnectionSettings settings, CancellationToken ct = default) =>
        ReadValretorAsync(settings, @"
            SELECT US_GRPNO, MAX(US_GRPAD), COUNT(*) FROM URT_SICIL
            WHERE US_GRPNO IS NOT NULL AND LTRIM(RTRIM(US_GRPNO)) <> ''
            GROUP BY US_GRPNO ORDER BY US_GRPNO",
            r => new ValretorProductionGroupDto { US_GRPNO = SafeGetString(r, 0), US_GRPAD = SafeGetString(r, 1), RecordCount = (int)SafeGetDecimal(r, 2) }, ct);

    /// <summary>
    /// WHERE 1=1 lets each optional date condition be appended with a plain AND. A placeholder
    /// appears only when its date has a value, matching the parameters DateParameters adds.
    /// US_TARIH is parsed from text, and an unreadable value becomes DateTime.MinValue.
    /// </summary>
    public Task<List<ValretorProductionHeaderDto>> GetValretorProductionOrdersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100,
        CancellationToken ct = default, DateTime? dateStart = null, DateTime? dateEnd = null) =>
        ReadValretorAsync(settings, $@"
            SELECT US_NUM, US_TARIH, US_GRPNO, US_GRPAD, US_HAMUR, US_UIMAL, US_PAKET
            FROM URT_SICIL
            WHERE 1=1{(dateStart.HasValue ? " AND US_TARIH >= @DateStart" : "")}{(dateEnd.HasValue ? " AND US_TARIH <= @DateEnd" : "")}
            ORDER BY US_TARIH, US_NUM
            OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY", r => new ValretorProductionHeaderDto
        {
            US_NUM = SafeGetString(r, 0), US_TARIH = ParseValretorDate(SafeGetString(r, 1), DateTime.MinValue),
            US_GRPNO = SafeGetString(r, 2), US_GRPAD = SafeGetString(r, 3), US_HAMUR = SafeGetDecimal(r, 4),
            US_UIMAL = IsValretorYes(SafeGetString(r, 5)), US_PAKET = IsValretorYes(SafeGetString(r, 6))
        }, ct, DateParameters(dateStart, dateEnd, ("@Skip", skip), ("@Take", take)));

    /// <summary>
    /// Unpaged, and every filter is optional: with no order number and no dates, every production
    /// line of every order is returned.
    /// </summary>
    public Task<List<ValretorProductionLineDto>> GetValretorProductionLinesAsync(ValretorConnectionSettings settings, string? orderNumber = null,
        CancellationToken ct = default, DateTime? dateStart = null, DateTime? dateEnd = null)
    {
        // The order-number parameter is created only when the matching condition is appended
        // below, so SQL and parameters never disagree.
        var extra = orderNumber != null ? new[] { ("@OrderNumber", (object)orderNumber) } : Array.Empty<(string, object)>();
        // The join to URT_SICIL exists so the date range can filter on the header date, since
        // lines carry no date of their own. UR_SKTT becomes null only when blank; a non-blank but
        // unparseable value becomes DateTime.MinValue.
        return ReadValretorAsync(settings, $@"
            SELECT d.UR_KNUM, d.UR_STNO, d.UR_STAD, d.UR_PRTN, d.UR_ADET, d.UR_SARF, d.UR_IMAL, d.UR_SKTT, d.UR_FIRE
            FROM URT_DATA d INNER JOIN URT_SICIL s ON s.US_NUM = d.UR_KNUM
            WHERE 1=1{(orderNumber != null ? " AND d.UR_KNUM = @OrderNumber" : "")}{(dateStart.HasValue ? " AND s.US_TARIH >= @DateStart" : "")}{(dateEnd.HasValue ? " AND s.US_TARIH <= @DateEnd" : "")}
            ORDER BY d.UR_KNUM", r => new ValretorProductionLineDto
        {
            UR_KNUM = SafeGetString(r, 0), UR_STNO = SafeGetString(r, 1), UR_STAD = SafeGetString(r, 2),
            UR_PRTN = SafeGetString(r, 3), UR_ADET = SafeGetDecimal(r, 4), UR_SARF = IsValretorYes(SafeGetString(r, 5)),
            UR_IMAL = IsValretorYes(SafeGetString(r, 6)),
            UR_SKTT = string.IsNullOrWhiteSpace(SafeGetString(r, 7)) ? null : ParseValretorDate(SafeGetString(r, 7), DateTime.MinValue),
            UR_FIRE = SafeGetDecimal(r, 8)
        }, ct, DateParameters(dateStart, dateEnd, extra));
    }

    /// <summary>
    /// Unpaged; the imal and paket flags stay raw strings here instead of going through
    /// IsValretorYes.
    /// </summary>
    public Task<List<ValretorRecipeHeaderDto>> GetValretorRecipesAsync(ValretorConnectionSettings settings, CancellationToken ct = default) =>
        ReadValretorAsync(settings, "SELECT RC_NUM, RC_ADI, RC_GRUP_NO, RC_IMAL, RC_PAKET FROM DB_RECSICIL ORDER BY RC_NUM", r => new ValretorRecipeHeaderDto
        {
            RC_NUM = SafeGetString(r, 0), RC_ADI = SafeGetString(r, 1), RC_GRUP_NO = SafeGetString(r, 2),
            RC_IMAL = SafeGetString(r, 3), RC_PAKET = SafeGetString(r, 4)
        }, ct);

    /// <summary>
    /// A null recipeNumber returns the details of all recipes. The WHERE clause and its parameter
    /// are added together, like the order filter above.
    /// </summary>
    public Task<List<ValretorRecipeDetailDto>> GetValretorRecipeDetailsAsync(ValretorConnectionSettings settings, string? recipeNumber = null, CancellationToken ct = default) =>
        ReadValretorAsync(settings,
            $"SELECT RD_NUM, RD_ASAMA, RD_STNO, RD_STADI, RD_ADET, RD_SR, RD_IM FROM DB_RECDATA{(recipeNumber != null ? " WHERE RD_NUM = @RecipeNumber" : "")} ORDER BY RD_NUM",
            r => new ValretorRecipeDetailDto
            {
                RD_NUM = SafeGetString(r, 0), RD_ASAMA = SafeGetString(r, 1), RD_STNO = SafeGetString(r, 2),
                RD_STADI = SafeGetString(r, 3), RD_ADET = SafeGetDecimal(r, 4), RD_SR = SafeGetString(r, 5), RD_IM = SafeGetString(r, 6)
            }, ct, recipeNumber != null ? new[] { ("@RecipeNumber", (object)recipeNumber) } : Array.Empty<(string, object)>());

    /// <summary>
    /// The table is read with SELECT * and mapped by column-name discovery, so any column layout
    /// works. Skip and take are applied only after every row is loaded, so they do not shrink the
    /// query.
    /// </summary>
    public async Task<List<ValretorDiscountDto>> GetValretorDiscountsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
    {
        // The column map is built from the reader inside the row mapper, which means it is rebuilt
        // for every row.
        var rows = await ReadValretorAsync(settings, "SELECT * FROM DB_DISKON",
            r => ReadDiscountRow(r, BuildColumnMap(r)), ct);
        return rows.Skip(skip).Take(take).ToList();
    }

    /// <summary>
    /// Same in-memory paging and column discovery as the discount reader, with only the customer
    /// and product codes kept.
    /// </summary>
    public async Task<List<ValretorCustomerProductDto>> GetValretorCustomerProductsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
    {
        var rows = await ReadValretorAsync(settings, "SELECT * FROM DI_STOKACIK",
            r => ReadCustomerProductRow(r, BuildColumnMap(r)), ct);
        return rows.Skip(skip).Take(take).ToList();
    }

    /// <summary>
    /// True for "1", "E" or "True" after trimming, with the letters compared case-insensitively.
    /// Anything else, including an empty string, reads as false.
    /// </summary>
    private static bool IsValretorYes(string value) =>
        value.Trim() is "1" || value.Trim().Equals("E", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);

    private static (string, object)[] DateParameters(DateTime? dateStart, DateTime? dateEnd, params (string, object)[] others)
    {
        var list = others.ToList();
        if (dateStart.HasValue) list.Add(("@DateStart", dateStart.Value.ToString("yyyyMMdd")));
        if (dateEnd.HasValue) list.Add(("@DateEnd", dateEnd.Value.ToString("yyyyMMdd")));
        return list.ToArray();
    }

    // ── Column discovery for the tables read with SELECT * (DB_DISKON, DI_STOKACIK) ──

    /// <summary>Column name → ordinal, case-insensitive.</summary>
    private static Dictionary<string, int> BuildColumnMap(IDataRecord reader)
    {
        // Case-insensitive keys let the Find* helpers match names regardless of how the table
        // spells them.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++)
            map.TryAdd(reader.GetName(i), i);
        return map;
    }

    /// <summary>First column (in ordinal order) whose name passes <paramref name="match"/>; -1 when none.</summary>
    private static int FindColIndex(Dictionary<string, int> columnMap, Func<string, bool> match) =>
        columnMap.OrderBy(kv => kv.Value).Where(kv => match(kv.Key.ToUpperInvariant())).Select(kv => kv.Value).DefaultIfEmpty(-1).First();

    /// <summary>
    /// First column, by ordinal, whose upper-cased name contains CHNO or CARI. Returns -1 when none
    /// does, and the row readers then yield an empty string.
    /// </summary>
    private static int FindCustomerColIndex(Dictionary<string, int> columnMap) =>
        FindColIndex(columnMap, c => c.Contains("CHNO") || c.Contains("CARI"));

    /// <summary>
    /// First column containing STNO or STOK, or -1.
    /// </summary>
    private static int FindProductColIndex(Dictionary<string, int> columnMap) =>
        FindColIndex(columnMap, c => c.Contains("STNO") || c.Contains("STOK"));

    /// <summary>
    /// First column containing GRUP or GRNO, or -1.
    /// </summary>
    private static int FindGroupColIndex(Dictionary<string, int> columnMap) =>
        FindColIndex(columnMap, c => c.Contains("GRUP") || c.Contains("GRNO"));

    /// <summary>
    /// First column containing FIY, read as the fixed price, or -1 when absent.
    /// </summary>
    private static int FindPriceColIndex(Dictionary<string, int> columnMap) =>
        FindColIndex(columnMap, c => c.Contains("FIY"));

    /// <summary>ISK1..3 and the T-prefixed TISK1..3 columns.</summary>
    private static (int Discount1, int Discount2, int Discount3, int TDiscount1, int TDiscount2, int TDiscount3) FindAllDiscountColIndexes(Dictionary<string, int> columnMap)
    {
        // The exclusion is needed because a name like TISK1 also contains ISK1. With columns ISK1
        // and TISK1, Plain(1) finds ISK1 and Tiered(1) finds TISK1.
        int Plain(int n) => FindColIndex(columnMap, c => c.Contains("ISK" + n) && !c.Contains("TISK" + n));
        int Tiered(int n) => FindColIndex(columnMap, c => c.Contains("TISK" + n));
        return (Plain(1), Plain(2), Plain(3), Tiered(1), Tiered(2), Tiered(3));
    }

    /// <summary>
    /// Start and end dates are the first columns containing TAR1 and TAR2. Either index may be -1
    /// independently.
    /// </summary>
    private static (int Start, int End) FindDateColIndexes(Dictionary<string, int> columnMap) =>
        (FindColIndex(columnMap, c => c.Contains("TAR1")), FindColIndex(columnMap, c => c.Contains("TAR2")));

    /// <summary>
    /// One DB_DISKON row. A discount rate comes from ISKn, or from TISKn when the ISKn column is
    /// missing or zero; missing columns read as empty or 0.
    /// </summary>
    private static ValretorDiscountDto ReadDiscountRow(IDataRecord reader, Dictionary<string, int> columnMap)
    {
        // A -1 index stands for a missing column and reads as empty text or zero, so the mapper
        // never indexes the reader out of range.
        string Text(int i) => i < 0 ? string.Empty : SafeGetString(reader, i);
        decimal Number(int i) => i < 0 ? 0m : SafeGetDecimal(reader, i);
        // A blank or missing column gives null. A native DateTime is used as is, and text is
        // parsed with DateTime.MinValue as the failure sentinel, which is turned back into null.
        DateTime? Date(int i) => string.IsNullOrWhiteSpace(Text(i)) ? null
            : reader.GetValue(i) is DateTime dt ? dt : ParseValretorDate(Text(i), DateTime.MinValue) is var d && d != DateTime.MinValue ? d : null;

        // Column positions are resolved again for each row from the map passed in.
        var (d1, d2, d3, t1, t2, t3) = FindAllDiscountColIndexes(columnMap);
        var (start, end) = FindDateColIndexes(columnMap);
        // Each rate falls back to its T-prefixed column only when the plain one is zero or
        // missing. For example, ISK1 = 0 and TISK1 = 5 gives Discount1 = 5, while ISK1 = 3 gives 3
        // whatever TISK1 holds.
        return new ValretorDiscountDto
        {
            CustomerCode = Text(FindCustomerColIndex(columnMap)),
            ProductCode = Text(FindProductColIndex(columnMap)),
            GroupCode = Text(FindGroupColIndex(columnMap)),
            Discount1 = Number(d1) != 0 ? Number(d1) : Number(t1),
            Discount2 = Number(d2) != 0 ? Number(d2) : Number(t2),
            Discount3 = Number(d3) != 0 ? Number(d3) : Number(t3),
            FixedPrice = Number(FindPriceColIndex(columnMap)),
            StartDate = Date(start),
            EndDate = Date(end)
        };
    }

    /// <summary>One DI_STOKACIK row: the customer code and the product code.</summary>
    private static ValretorCustomerProductDto ReadCustomerProductRow(IDataRecord reader, Dictionary<string, int> columnMap)
    {
        // A missing customer or product column yields an empty code rather than failing the row.
        int customer = FindCustomerColIndex(columnMap), product = FindProductColIndex(columnMap);
        return new ValretorCustomerProductDto
        {
            CustomerCode = customer < 0 ? string.Empty : SafeGetString(reader, customer),
            ProductCode = product < 0 ? string.Empty : SafeGetString(reader, product)
        };
    }
    /// <summary>One legacy current-account balance: the CYRIVIA partner id, the legacy code, the name and debit less credit.</summary>
    private sealed record ValretorBalanceRow(int FromId, string Kodu, string ToUnvan, decimal Borc);

    /// <summary>
    /// Legacy customer (120) and supplier (320) balances from DB_CARHAR (debit less credit per
    /// code), joined to the migrated partners by code; codes without a partner are left out.
    /// Returns each list with its total.
    /// </summary>
    private async Task<(List<ValretorBalanceRow> Customers, decimal CustomerTotal, List<ValretorBalanceRow> Suppliers, decimal SupplierTotal)>
        GetValretorCustomerSupplierBalancesAsync(ValretorConnectionSettings settings, CancellationToken ct)
    {
        // Groups movements by trimmed account code and nets debit minus credit, so 1,000 debit and
        // 400 credit give 600. The LEFT JOIN keeps codes that have no account record, and their
        // name comes back empty.
        var rows = await ReadValretorAsync(settings, @"
            SELECT RTRIM(h.CH_CHNO), MAX(s.CS_ADI), SUM(h.CH_BOR) - SUM(h.CH_ALA)
            FROM DB_CARHAR h LEFT JOIN DB_CARI_SICIL s ON s.CS_NUM = h.CH_CHNO
            WHERE h.CH_CHNO LIKE '120%' OR h.CH_CHNO LIKE '320%'
            GROUP BY RTRIM(h.CH_CHNO)", r => (Code: SafeGetString(r, 0).Trim(), Name: SafeGetString(r, 1).Trim(), Net: SafeGetDecimal(r, 2)), ct);

        // The target context is opened only after the legacy read has finished, and it is disposed
        // when the method returns.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var partnerIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The partner lookup is keyed by trimmed code, case-insensitive. When partner codes
        // repeat, TryAdd keeps the first Id returned.
        foreach (var p in await context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>().AsNoTracking()
                     .Where(p => p.PartnerCode != null).Select(p => new { p.PartnerCode, p.Id }).ToListAsync(ct))
            partnerIds.TryAdd(p.PartnerCode!.Trim(), p.Id);

        var customers = new List<ValretorBalanceRow>();
        var suppliers = new List<ValretorBalanceRow>();
        foreach (var (code, name, net) in rows)
        {
            // The normalised form of the code is tried first and the raw code second. A row
            // matching neither is dropped from both lists and from the totals.
            if (!partnerIds.TryGetValue(NormalizeValretorCode(code), out var id) && !partnerIds.TryGetValue(code, out id))
                continue;
            (code.StartsWith("120") ? customers : suppliers).Add(new ValretorBalanceRow(id, code, name, net));
        }
        // Codes beginning with 120 go to customers and all others to suppliers, which the query
        // limits to 320. Each total is the sum of the kept net balances.
        return (customers, customers.Sum(c => c.Borc), suppliers, suppliers.Sum(s => s.Borc));
    }
    /// <summary>Authorised persons of the legacy accounts (DB_CARYETKILI): code, name, phone, mobile, e-mail, in contact order.</summary>
    private Task<List<(string Code, string Name, string Phone, string Mobile, string Email)>> GetValretorYetkiliAsync(ValretorConnectionSettings settings, CancellationToken ct) =>
        ReadValretorAsync(settings, @"
            SELECT RTRIM(ISNULL(CY_CHNO,'')), RTRIM(ISNULL(CY_ADI,'')), RTRIM(ISNULL(CY_TEL,'')), RTRIM(ISNULL(CY_GSM,'')), RTRIM(ISNULL(CY_MAIL,''))
            FROM DB_CARYETKILI WITH (NOLOCK)
            WHERE CY_CHNO IS NOT NULL AND CY_ADI IS NOT NULL
            ORDER BY CY_CHNO, CY_SIRA",
            r => (SafeGetString(r, 0), SafeGetString(r, 1), SafeGetString(r, 2), SafeGetString(r, 3), SafeGetString(r, 4)), ct);
}
