/*
 * Builds a plain-text reconciliation report for one partner, setting per-type counts, debit sums
 * and credit sums from the Valretor database beside those from the CYRIVIA ledger. Two raw SQL
 * queries on separate connections read grouped CARHAR movements and CARIDEVIR opening balances.
 * One EF Core query groups the partner's CurrentAccountTransactions by type. Each CARHAR type is
 * then mapped to a CYRIVIA transaction type so rows can be matched, unmatched CYRIVIA types get
 * rows of their own, and a total row closes the table.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using System.Text;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// The codes returned by ResolveValretorChnos, not chnos itself, select the Valretor rows,
        /// while the CYRIVIA side is selected only by cyriviaPartnerId.
        /// </summary>
        public async Task<string> ComparePartnerTransactionsAsync(ValretorConnectionSettings settings, string[] chnos, int cyriviaPartnerId, string partnerName, CancellationToken ct = default)
        {
            var sb = new StringBuilder();
            var connectionString = settings.GetConnectionString();

            var valretorChnos = await ResolveValretorChnos(connectionString, partnerName, chnos, ct);
            // Builds one placeholder per code, e.g. two codes give "@chno0, @chno1". The codes
            // reach SQL only as parameter values, and the CARIDEVIR query reuses the same
            // placeholder list.
            var chnosSql = string.Join(", ", valretorChnos.Select((c, idx) => $"@chno{idx}"));

            // VALRETOR CARHAR → işlem tipine göre özet
            var carharRows = new List<(string TipRaw, int Adet, decimal Borc, decimal Alacak)>();
            await using (var valretorConn = new SqlConnection(connectionString))
            {
                await valretorConn.OpenAsync(ct);
                // Grouping uses the trimmed CH_TIP with NULL turned into an empty string, so the
                // first column is never NULL and trailing spaces don't split groups. NOLOCK reads
                // without waiting on locks, so figures may include uncommitted rows.
                var sql = $"""
                SELECT RTRIM(ISNULL(CH_TIP, '')),
                                COUNT(*),
                                SUM(ISNULL(CH_BOR, 0)),
                                SUM(ISNULL(CH_ALA, 0))
                         FROM DB_CARHAR WITH (NOLOCK)
                         WHERE RTRIM(CH_CHNO) IN ({chnosSql})
                         GROUP BY RTRIM(ISNULL(CH_TIP, ''))
                         ORDER BY RTRIM(ISNULL(CH_TIP, ''))
                """;
                await using var cmd = new SqlCommand(sql, valretorConn) { CommandTimeout = 60 };
                // Parameter names must match the placeholders built from the same index, so both
                // loops walk valretorChnos in the same order.
                for (var idx = 0; idx < valretorChnos.Count; idx++)
                    cmd.Parameters.AddWithValue($"@chno{idx}", valretorChnos[idx]);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // The inner ISNULL calls keep every sum non-NULL, so the typed getters are
                    // used without IsDBNull checks.
                    carharRows.Add((
                        reader.GetString(0),
                        reader.GetInt32(1),
                        reader.GetDecimal(2),
                        reader.GetDecimal(3)
                    ));
                }
            }

            // VALRETOR CARIDEVIR
            int valretorDevirAdet = 0;
            decimal valretorDevirBorc = 0, valretorDevirAlacak = 0;
            // The first connection is already disposed here, so each query runs on its own
            // connection.
            await using (var valretorConn2 = new SqlConnection(connectionString))
            {
                await valretorConn2.OpenAsync(ct);
                var sql2 = $"""
                SELECT COUNT(*), SUM(ISNULL(CRD_BOR, 0)), SUM(ISNULL(CRD_ALA, 0))
                         FROM DB_CARIDEVIR WITH (NOLOCK)
                         WHERE RTRIM(CRD_CHNO) IN ({chnosSql})
                """;
                await using var cmd2 = new SqlCommand(sql2, valretorConn2) { CommandTimeout = 60 };
                for (var idx = 0; idx < valretorChnos.Count; idx++)
                    cmd2.Parameters.AddWithValue($"@chno{idx}", valretorChnos[idx]);
                await using var r2 = await cmd2.ExecuteReaderAsync(ct);
                // An aggregate without GROUP BY returns exactly one row. If no CARIDEVIR row
                // matches, COUNT is 0 and both SUMs are NULL, which the IsDBNull checks turn into
                // zeros.
                if (await r2.ReadAsync(ct))
                {
                    valretorDevirAdet = r2.IsDBNull(0) ? 0 : r2.GetInt32(0);
                    valretorDevirBorc = r2.IsDBNull(1) ? 0 : r2.GetDecimal(1);
                    valretorDevirAlacak = r2.IsDBNull(2) ? 0 : r2.GetDecimal(2);
                }
            }

            // CYRIVIA
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Grouping runs in the database, so each TransactionType appears once. As on the
            // Valretor side, no date or other filter applies beyond the partner.
            var cyriviaGrouped = await ctx.CurrentAccountTransactions
                .Where(t => t.CustomerId == cyriviaPartnerId)
                .GroupBy(t => t.TransactionType)
                .Select(g => new { Type = g.Key, Adet = g.Count(), Borc = g.Sum(t => t.DebitAmount), Alacak = g.Sum(t => t.CreditAmount) })
                .ToListAsync(ct);

            // --- Formatla ---
            var w = new string('─', 162);
            sb.AppendLine(new string('═', w.Length));
            sb.AppendLine("  VALRETOR2013 ↔ CYRIVIA Karşılaştırma");
            sb.AppendLine($"  Müşteri  : {partnerName}");
            // Shows only the first code passed in; with an empty array nothing is printed after
            // the colon.
            sb.AppendLine($"  CYRIVIA Kodu : {chnos.FirstOrDefault()}");
            sb.AppendLine($"  VALRETOR Kodu: {string.Join(", ", valretorChnos)}");
            sb.AppendLine($"  Tarih    : {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            sb.AppendLine(new string('═', w.Length));
            var header = $"{"İŞLEM TİPİ (CH_TIP)",-26}{"VALRETOR Adet",10}{"VALRETOR Borç",17}{"VALRETOR Alacak",17}{"CYRIVIA Adet",10}{"CYRIVIA Borç",17}{"CYRIVIA Alacak",17}{"Δ Adet",10}{"Δ Borç",17}{"Δ Alacak",17}";
            sb.AppendLine(header);
            sb.AppendLine(w);

            // ToDictionary cannot meet a duplicate key because the keys come from GroupBy.
            var cyriviaDict = cyriviaGrouped.ToDictionary(x => x.Type, x => (Adet: x.Adet, Borc: x.Borc, Alacak: x.Alacak));

            int totalValretorAdet = 0;
            decimal totalValretorBorc = 0, totalValretorAlacak = 0;
            int totalCyriviaAdet = 0;
            decimal totalCyriviaBorc = 0, totalCyriviaAlacak = 0;

            // DEVİR satırı (DEVIR_ACILIS)
            if (valretorDevirAdet > 0 || cyriviaDict.ContainsKey(CurrentTransactionType.OPENING_BALANCE))
            {
                // GetValueOrDefault gives (0, 0, 0) when CYRIVIA has no opening entries, so the
                // row still prints when only Valretor has a CARIDEVIR balance.
                var cyriviaDevir = cyriviaDict.GetValueOrDefault(CurrentTransactionType.OPENING_BALANCE);
                sb.AppendLine(FormatCompRow("DEVİR (Açılış)", valretorDevirAdet, valretorDevirBorc, valretorDevirAlacak, cyriviaDevir.Adet, cyriviaDevir.Borc, cyriviaDevir.Alacak, 26, 10, 17));
                totalValretorAdet += valretorDevirAdet; totalValretorBorc += valretorDevirBorc; totalValretorAlacak += valretorDevirAlacak;
                totalCyriviaAdet += cyriviaDevir.Adet; totalCyriviaBorc += cyriviaDevir.Borc; totalCyriviaAlacak += cyriviaDevir.Alacak;
            }

            // CARHAR işlemleri
            // The opening type is already in the totals through the opening row.
            var countedTypes = new[] { CurrentTransactionType.OPENING_BALANCE }.ToHashSet();
            // Every CARHAR group gets its own row and always adds to the Valretor totals, even
            // when several groups map to one CYRIVIA type.
            foreach (var (tipRaw, adet, borc, alacak) in carharRows)
            {
                // Only the mapping sees the upper-cased code; the printed label keeps the original
                // text. The mappedTypes query below makes the same call with the same arguments,
                // so both agree on each group's type.
                var type = MapCarharTipToTransactionType(tipRaw.ToUpperInvariant(), reverseSign: true);
                var cyriviaVal = cyriviaDict.GetValueOrDefault(type);
                // A CH_TIP that was NULL or only spaces arrives as an empty string and is labelled
                // "(Boş/Diğer)".
                var label = string.IsNullOrWhiteSpace(tipRaw) ? "(Boş/Diğer)" : tipRaw;

                sb.AppendLine(FormatCompRow(label, adet, borc, alacak, cyriviaVal.Adet, cyriviaVal.Borc, cyriviaVal.Alacak, 26, 10, 17));

                totalValretorAdet += adet; totalValretorBorc += borc; totalValretorAlacak += alacak;
                // HashSet.Add returns false for a type already counted, so CYRIVIA figures enter
                // the totals once per type. For example, codes A and B both mapping to type X with
                // 5 CYRIVIA records both show 5, but the total gains 5, not 10.
                if (countedTypes.Add(type))
                {
                    totalCyriviaAdet += cyriviaVal.Adet; totalCyriviaBorc += cyriviaVal.Borc; totalCyriviaAlacak += cyriviaVal.Alacak;
                }
            }

            // CARHAR'da karşılığı olmayan CYRIVIA tipleri
            var mappedTypes = carharRows
                .Select(g => MapCarharTipToTransactionType(g.TipRaw.ToUpperInvariant(), reverseSign: true))
                .ToHashSet();
            // Keeps the opening type out of the unmatched list below, since the opening row
            // already covers it.
            mappedTypes.Add(CurrentTransactionType.OPENING_BALANCE);

            // These types never entered countedTypes, so adding them here counts no CYRIVIA group
            // twice; their Valretor columns are zero.
            foreach (var cyrivia in cyriviaGrouped.Where(h => !mappedTypes.Contains(h.Type)))
            {
                sb.AppendLine(FormatCompRow($"[CYRIVIA] {cyrivia.Type}", 0, 0m, 0m, cyrivia.Adet, cyrivia.Borc, cyrivia.Alacak, 26, 10, 17));
                totalCyriviaAdet += cyrivia.Adet; totalCyriviaBorc += cyrivia.Borc; totalCyriviaAlacak += cyrivia.Alacak;
            }

            sb.AppendLine(w);
            // The widths 26, 10 and 17 match the header's label, count and amount columns, as in
            // every FormatCompRow call above.
            sb.AppendLine(FormatCompRow("TOPLAM", totalValretorAdet, totalValretorBorc, totalValretorAlacak, totalCyriviaAdet, totalCyriviaBorc, totalCyriviaAlacak, 26, 10, 17));
            sb.AppendLine(new string('═', w.Length));

            return sb.ToString();
        }
    }
}
