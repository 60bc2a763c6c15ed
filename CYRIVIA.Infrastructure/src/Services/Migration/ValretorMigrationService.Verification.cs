/*
 * Compares legacy ledger totals with migrated current-account transactions, one category per
 * CurrentTransactionType. Legacy partner codes are resolved first. Two parameterised SQL
 * aggregates over DB_CARHAR and DB_CARIDEVIR then feed a shared dictionary through AddLegacy. The
 * migrated side is grouped by TransactionType through EF Core. The union of both key sets yields
 * one category per type, holding counts, debit and credit sums and a net value, and a category
 * matches only within a 0.01 amount tolerance.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Partner verification report: legacy current-account movements (DB_CARHAR by type, plus the
/// DB_CARIDEVIR openings) against the migrated current-account transactions, one category per
/// transaction type.
/// </summary>
public partial class ValretorMigrationService
{
    public async Task<MigrationVerificationReport> VerifyPartnerDataAsync(ValretorConnectionSettings settings, string partnerName,
        string[] cyriviaChnos, int? cyriviaPartnerId, CancellationToken ct = default)
    {
        var connectionString = settings.GetConnectionString();
        // Without a partner name the whole legacy ledger is compared with all migrated movements.
        var legacyCodes = string.IsNullOrWhiteSpace(partnerName)
            ? null
            : await ResolveValretorChnos(connectionString, partnerName, cyriviaChnos ?? Array.Empty<string>(), ct);

        // Several CH_TIP values can map to the same type, so AddLegacy adds to the running tuple
        // instead of overwriting it; GetValueOrDefault supplies a zero tuple the first time a type
        // appears.
        var legacy = new Dictionary<CurrentTransactionType, (int Count, decimal Debit, decimal Credit)>();
        void AddLegacy(CurrentTransactionType type, int count, decimal debit, decimal credit)
        {
            var old = legacy.GetValueOrDefault(type);
            legacy[type] = (old.Count + count, old.Debit + debit, old.Credit + credit);
        }

        // With null codes there is no WHERE. An empty list gives WHERE 1=0, so no legacy rows
        // match. Otherwise the doubled braces leave a literal {0} for string.Format to fill with
        // the column name, e.g. two codes give " WHERE RTRIM({0}) IN (@c0, @c1)", which becomes
        // RTRIM(CH_CHNO) for DB_CARHAR.
        var filter = legacyCodes == null ? "" : legacyCodes.Count == 0 ? " WHERE 1=0"
            : $" WHERE RTRIM({{0}}) IN ({string.Join(", ", legacyCodes.Select((_, i) => $"@c{i}"))})";
        // Names are built with the same @c{i} index as the filter, so each code is passed as a
        // parameter and not inlined in the SQL; the array is empty when there is no filter.
        var parameters = (legacyCodes ?? new List<string>()).Select((c, i) => ($"@c{i}", (object)c)).ToArray();

        // The tip is trimmed and null-safe in SQL and upper-cased here before mapping, so tips
        // differing only in case or padding land in the same type.
        foreach (var (tip, count, debit, credit) in await ReadValretorAsync(settings,
                     $"SELECT RTRIM(ISNULL(CH_TIP, '')), COUNT(*), SUM(ISNULL(CH_BOR, 0)), SUM(ISNULL(CH_ALA, 0)) FROM DB_CARHAR WITH (NOLOCK){string.Format(filter, "CH_CHNO")} GROUP BY RTRIM(ISNULL(CH_TIP, ''))",
                     r => (SafeGetString(r, 0), (int)SafeGetDecimal(r, 1), SafeGetDecimal(r, 2), SafeGetDecimal(r, 3)), ct, parameters))
            AddLegacy(MapCarharTipToTransactionType(tip.ToUpperInvariant(), reverseSign: true), count, debit, credit);

        // This aggregate returns one row even when nothing matches; the count > 0 check keeps an
        // empty OPENING_BALANCE category out of the report.
        foreach (var (count, debit, credit) in await ReadValretorAsync(settings,
                     $"SELECT COUNT(*), SUM(ISNULL(CRD_BOR, 0)), SUM(ISNULL(CRD_ALA, 0)) FROM DB_CARIDEVIR WITH (NOLOCK){string.Format(filter, "CRD_CHNO")}",
                     r => ((int)SafeGetDecimal(r, 0), SafeGetDecimal(r, 1), SafeGetDecimal(r, 2)), ct, parameters))
            if (count > 0) AddLegacy(CurrentTransactionType.OPENING_BALANCE, count, debit, credit);

        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var query = context.Set<CurrentAccountTransaction>().AsNoTracking().Where(t => !t.IsDeleted);
        // Only a positive id narrows the migrated side, to rows where the partner is either
        // customer or supplier; null or zero compares every non-deleted transaction.
        if (cyriviaPartnerId is > 0)
            query = query.Where(t => t.CustomerId == cyriviaPartnerId || t.SupplierId == cyriviaPartnerId);
        var migrated = (await query
                .GroupBy(t => t.TransactionType)
                .Select(g => new { Type = g.Key, Count = g.Count(), Debit = g.Sum(t => t.DebitAmount), Credit = g.Sum(t => t.CreditAmount) })
                .ToListAsync(ct))
            .ToDictionary(g => g.Type);

        var report = new MigrationVerificationReport { ValretorCode = legacyCodes == null ? null : string.Join(", ", legacyCodes) };
        // Taking the union reports types present on only one side, with zeros for the other, and
        // the categories are ordered by enum value.
        foreach (var type in legacy.Keys.Union(migrated.Keys).OrderBy(t => t))
        {
            var l = legacy.GetValueOrDefault(type);
            var m = migrated.GetValueOrDefault(type);
            var category = new VerificationCategory
            {
                Key = type.ToString(),
                CategoryName = type.ToString(),
                ValretorCount = l.Count, ValretorDebit = l.Debit, ValretorCredit = l.Credit,
                CyriviaCount = m?.Count ?? 0, CyriviaDebit = m?.Debit ?? 0, CyriviaCredit = m?.Credit ?? 0,
                Source = "DB_CARHAR / DB_CARIDEVIR ↔ CurrentAccountTransactions"
            };
            // Net values are debit minus credit on each side.
            category.ValretorValue = category.ValretorDebit - category.ValretorCredit;
            category.CyriviaValue = category.CyriviaDebit - category.CyriviaCredit;
            // A category matches only with equal counts and debit and credit deltas each under
            // 0.01 in absolute value; the net values play no part in this test.
            category.Matched = category.DeltaCount == 0 && Math.Abs(category.DeltaDebit) < 0.01m && Math.Abs(category.DeltaCredit) < 0.01m;
            report.Categories.Add(category);
        }
        report.AllSummaryTotalsMatched = !report.HasMismatch;
        return report;
    }
}
