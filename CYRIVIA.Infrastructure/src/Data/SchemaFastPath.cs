/*
 * SchemaSets holds four name sets that LoadAsync fills from the live catalog, and a caller hands
 * those sets to CanSkip once per statement. CanSkip tests its patterns in a fixed order (foreign
 * key, index, column, table), and the first pattern that matches decides the answer. So a
 * statement naming both a column and a table is judged by the column alone. If loading fails, the
 * sets come back empty and CanSkip returns false for every statement.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace CYRIVIA.Infrastructure.Data;

public sealed class SchemaSets
{
    /// <summary>
    /// Keys are "schema.table.column"; ignore-case comparison lets names taken from migration SQL
    /// match regardless of casing.
    /// </summary>
    public HashSet<string> Columns { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only tables listed in sys.tables, keyed "schema.table"; indexes and foreign keys below
    /// are keyed by bare name.
    /// </summary>
    public HashSet<string> Objects { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Indexes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ForeignKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// EF migration tarafından üretilen şema cümlecikleri için önden-atlama hızlı yolu:
/// SQL Server'daki mevcut şemayı 4 küçük sorguyla bir kez okur, küme kurar. Cümleciğin
/// "yapmak istediği eylem" şu anki şemada zaten sağlandıysa cümle atlanır.
/// Yorumlanamayan/eşleşmeyen her cümle aynen çalıştırılır (güvenli geri düşme).
/// </summary>
public static class SchemaFastPath
{
    private const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Captures schema, table and column from e.g. COL_LENGTH(N'[dbo].[Users]', N'Email'); schema
    /// and table must be bracketed, the column must not be.
    /// </summary>
    private static readonly Regex RxColLen = new(
        @"COL_LENGTH\(\s*N?'\[(?<s>[^\]]+)\]\.\[(?<t>[^\]]+)\]'\s*,\s*N?'(?<c>[^']+)'\s*\)", RO);
    private static readonly Regex RxSysCol = new(
        @"sys\.columns\s+WHERE\s+object_id\s*=\s*OBJECT_ID\(\s*N?'\[(?<s>[^\]]+)\]\.\[(?<t>[^\]]+)\]'\s*\)\s+AND\s+name\s*=\s*N?'(?<c>[^']+)'", RO);
    /// <summary>
    /// Matches only the OBJECT_ID(..., N'U') IS NULL form, which guards creating a table that is
    /// missing.
    /// </summary>
    private static readonly Regex RxObjTbl = new(
        @"OBJECT_ID\(\s*N?'\[(?<s>[^\]]+)\]\.\[(?<t>[^\]]+)\]'\s*,\s*N?'U'\s*\)\s+IS\s+NULL", RO);
    /// <summary>
    /// The table group comes before the schema group here, following the order t.name then s.name
    /// in the guard.
    /// </summary>
    private static readonly Regex RxSysTbl = new(
        @"t\.name\s*=\s*N?'(?<t>[^']+)'\s+AND\s+s\.name\s*=\s*N?'(?<s>[^']+)'", RO);
    private static readonly Regex RxFk = new(
        @"sys\.foreign_keys\s+WHERE\s+name\s*=\s*N?'(?<n>[^']+)'", RO);
    private static readonly Regex RxIdx = new(
        @"sys\.indexes\s+WHERE\s+name\s*=\s*N?'(?<n>[^']+)'", RO);
    private static readonly Regex RxIsNotNull = new(@"IS\s+NOT\s+NULL", RO);

    public static async Task<SchemaSets> LoadAsync(DbConnection conn)
    {
        var sets = new SchemaSets();
        // Lets the finally block close only a connection this method opened, so a connection the
        // caller opened stays open.
        bool openedHere = false;
        try
        {
            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync();
                openedHere = true;
            }
            // The four queries run one after another on the same connection; if any throws, the
            // catch also discards the sets already filled.
            await ReadAsync(conn, "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS",
                r => sets.Columns.Add(r.GetString(0) + "." + r.GetString(1) + "." + r.GetString(2)));
            await ReadAsync(conn, "SELECT s.name, t.name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id",
                r => sets.Objects.Add(r.GetString(0) + "." + r.GetString(1)));
            await ReadAsync(conn, "SELECT name FROM sys.indexes WHERE name IS NOT NULL",
                r => sets.Indexes.Add(r.GetString(0)));
            await ReadAsync(conn, "SELECT name FROM sys.foreign_keys",
                r => sets.ForeignKeys.Add(r.GetString(0)));
        }
        catch
        {
            // Hiçbir şey kesin bilinmiyorsa boş dön -> her cümle çalıştırılır.
            sets.Columns.Clear();
            sets.Objects.Clear();
            sets.Indexes.Clear();
            sets.ForeignKeys.Clear();
        }
        finally
        {
            if (openedHere)
            {
                try
                {
                    // Errors on close are swallowed so the loaded sets are still returned.
                    await conn.CloseAsync();
                }
                catch { }
            }
        }
        return sets;
    }

    private static async Task ReadAsync(DbConnection conn, string sql, Action<DbDataReader> onRow)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            onRow(reader);
    }

    /// <summary>
    /// Returns true only when the one pattern that decides has its name in the matching set; blank
    /// or unmatched statements return false.
    /// </summary>
    public static bool CanSkip(string sql, HashSet<string> cols, HashSet<string> objs,
        HashSet<string> idx, HashSet<string> fks)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return false;

        var mFk = RxFk.Match(sql);
        if (mFk.Success)
        {
            // A guard that drops a foreign key acts when the key exists, so its presence is no
            // reason to skip.
            if (sql.IndexOf("DROP", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            // Example: a guard on sys.foreign_keys WHERE name = N'FK_A' is skipped when "FK_A" is
            // in fks.
            return fks.Contains(mFk.Groups["n"].Value);
        }

        var mIdx = RxIdx.Match(sql);
        if (mIdx.Success)
        {
            if (sql.IndexOf("DROP", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            // Only a NOT EXISTS guard means "create if missing"; other index checks always run.
            if (sql.IndexOf("NOT EXISTS", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return idx.Contains(mIdx.Groups["n"].Value);
        }

        var colMatches = new List<(string s, string t, string c)>();
        foreach (Match m in RxColLen.Matches(sql))
            colMatches.Add((m.Groups["s"].Value, m.Groups["t"].Value, m.Groups["c"].Value));
        foreach (Match m in RxSysCol.Matches(sql))
            colMatches.Add((m.Groups["s"].Value, m.Groups["t"].Value, m.Groups["c"].Value));

        // One column reference gives a single key to test; two or more, as in a check on both an
        // old and a new name, fall through to execution.
        if (colMatches.Count == 1)
        {
            // An IS NOT NULL guard acts when the column exists, so the column's presence is no
            // reason to skip.
            if (RxIsNotNull.IsMatch(sql))
                return false;
            var (s, t, c) = colMatches[0];
            // E.g. COL_LENGTH(N'[dbo].[Users]', N'Email') looks up "dbo.Users.Email".
            return cols.Contains(s + "." + t + "." + c);
        }
        if (colMatches.Count > 1)
            return false;

        // Reached only when no column pattern matched.
        var mObj = RxObjTbl.Match(sql);
        if (mObj.Success)
            return objs.Contains(mObj.Groups["s"].Value + "." + mObj.Groups["t"].Value);

        var mSysTbl = RxSysTbl.Match(sql);
        if (mSysTbl.Success)
            return objs.Contains(mSysTbl.Groups["s"].Value + "." + mSysTbl.Groups["t"].Value);

        return false;
    }
}
