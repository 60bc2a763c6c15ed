/*
 * Counts received cheques still in the portfolio whose due date has arrived and sums their amounts
 * into the two auto-collected properties, using one short-lived database context per call.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.EntityFrameworkCore;
using CheckEntity = CYRIVIA.Domain.Entities.Finance.Check;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public partial class ChecksViewModel : ModernListPageViewModel<CheckEntity>
{
    /// <summary>Otomatik tahsilat kartı: vadesi gelmiş müşteri çeklerinin sayısı ve toplam
    /// tutarı. Sorgu başarısız olursa sayaçlar sıfırlanır.</summary>
    private async Task LoadAutoCollectedAsync()
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // DateTime.Today is midnight, so a due date with a later time today is excluded; only
            // Amount is fetched, untracked.
            var cheques = await ctx.Checks.AsNoTracking()
                .Where(c => c.Status == CheckStatus.IN_PORTFOLIO
                            && c.Direction == CheckDirection.RECEIVED
                            && c.DueDate <= DateTime.Today)
                .Select(c => new { c.Amount })
                .ToListAsync();
            AutoCollectedCount = cheques.Count;
            // An empty result gives a count of 0 and a sum of 0.
            AutoCollectedAmount = cheques.Sum(c => c.Amount);
        }
        catch (Exception)
        {
            AutoCollectedCount = 0;
            AutoCollectedAmount = 0m;
        }
    }
}
