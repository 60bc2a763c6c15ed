/*
 * Builds the cheque list page's summary figures from active cheques. One grouped query returns a
 * count and amount total per direction and status pair, and the received and issued cards are
 * summed in memory from those rows. Two further queries count and total overdue cheques, and the
 * combined and mirrored properties are set last from the earlier results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public partial class ChecksViewModel : ModernListPageViewModel<Check>
{
    /// <summary>
    /// Opens one context for all three queries; it is disposed when the method ends, and every
    /// query is read-only, so no tracked entities remain between loads.
    /// </summary>
    protected override async Task LoadStatisticsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Grup sayaçları — yalnızca aktif kayıtlar. Alınan çek kartları alınan grubundan,
        // verilen çek kartları verilen grubundan türetilir.
        var stats = await context.Checks.AsNoTracking()
            .Where(c => c.IsActive)
            .GroupBy(c => new { c.Direction, c.Status })
            .Select(g => new { g.Key.Direction, g.Key.Status, Count = g.Count(), Total = g.Sum(x => x.Amount) })
            .ToListAsync();

        var received = stats.Where(s => s.Direction == CheckDirection.RECEIVED).ToList();
        TotalReceivedCount = received.Sum(s => s.Count);
        TotalReceivedAmount = received.Sum(s => s.Total);
        // Example: grouped rows (RECEIVED, IN_PORTFOLIO, 3, 1500) and (RECEIVED, Tahsil, 2, 800)
        // give TotalReceivedCount 5 and amount 2300, PortfolioCount 3 and CollectedCount 2; a
        // status with no row adds zero.
        PortfolioCount = received.Where(s => s.Status == CheckStatus.IN_PORTFOLIO).Sum(s => s.Count);
        PortfolioAmount = received.Where(s => s.Status == CheckStatus.IN_PORTFOLIO).Sum(s => s.Total);
        InCollectionCount = received.Where(s => s.Status == CheckStatus.TahsileVerildi).Sum(s => s.Count);
        InCollectionAmount = received.Where(s => s.Status == CheckStatus.TahsileVerildi).Sum(s => s.Total);
        CollectedCount = received.Where(s => s.Status == CheckStatus.Tahsil).Sum(s => s.Count);
        CollectedAmount = received.Where(s => s.Status == CheckStatus.Tahsil).Sum(s => s.Total);
        EndorsedCount = received.Where(s => s.Status == CheckStatus.Ciro).Sum(s => s.Count);
        EndorsedAmount = received.Where(s => s.Status == CheckStatus.Ciro).Sum(s => s.Total);

        var issued = stats.Where(s => s.Direction == CheckDirection.ISSUED).ToList();
        TotalIssuedCount = issued.Sum(s => s.Count);
        TotalIssuedAmount = issued.Sum(s => s.Total);
        // For issued cheques, both PAID and Tahsil count as paid; a status outside these and the
        // received-side statuses is included only in the issued total.
        IssuedPaidCount = issued.Where(s => s.Status == CheckStatus.PAID || s.Status == CheckStatus.Tahsil).Sum(s => s.Count);
        IssuedPaidAmount = issued.Where(s => s.Status == CheckStatus.PAID || s.Status == CheckStatus.Tahsil).Sum(s => s.Total);

        // Vadesi GEÇMİŞ + henüz tahsil/ödenmemiş (Portfoy/TahsileVerildi).
        OverdueCount = await context.Checks.AsNoTracking()
            .CountAsync(c => c.IsActive && c.DueDate < DateTime.Today && (c.Status == CheckStatus.IN_PORTFOLIO || c.Status == CheckStatus.TahsileVerildi));
        // Comparing against DateTime.Today means a cheque due today is not yet overdue. Direction
        // is not filtered, so issued cheques in these two statuses are counted too.
        OverdueAmount = await context.Checks.AsNoTracking()
            .Where(c => c.IsActive && c.DueDate < DateTime.Today && (c.Status == CheckStatus.IN_PORTFOLIO || c.Status == CheckStatus.TahsileVerildi))
            .SumAsync(c => c.Amount);

        // Both totals come from the active-only grouped rows, so inactive cheques are never
        // included.
        TotalChecks = TotalReceivedCount + TotalIssuedCount;
        CollectionAmount = InCollectionAmount;
        Statistic1Count = TotalChecks;
        Statistic3Count = OverdueCount;
    }
}
