/*
 * Creates any missing monthly accounting periods from a given start month up to the current UTC
 * month. It reads the year and month of every period already stored and skips those. The new
 * periods are added as open and active, and all of them are saved together in one call.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    public async Task EnsureAccountingPeriodsExistAsync(int startYear, int startMonth, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var currentPeriods = await context.AccountingPeriods
            .Select(p => new { p.Year, p.Month })
            .ToListAsync(ct);
        // Months are matched only by year and month, so a period that already exists for a month
        // is never created a second time.
        var existing = new HashSet<(int, int)>(currentPeriods.Select(p => (p.Year, p.Month)));

        var now = DateTime.UtcNow;
        // A startMonth outside 1–12 makes this constructor throw. A start after the current month
        // leaves the loop empty, so nothing is saved.
        var current = new DateTime(startYear, startMonth, 1);
        // Both dates are the first of a month at midnight, so the loop includes the current month
        // itself.
        var end = new DateTime(now.Year, now.Month, 1);

        var toAdd = new List<AccountingPeriod>();
        for (; current <= end; current = current.AddMonths(1))
        {
            int y = current.Year;
            int m = current.Month;

            if (existing.Contains((y, m)))
                continue;

            toAdd.Add(new AccountingPeriod
            {
                Code = $"{y}-{m:D2}",
                Name = $"{y}/{m:D2}",
                Year = y,
                Month = m,
                StartDate = new DateTime(y, m, 1),
                EndDate = new DateTime(y, m, DateTime.DaysInMonth(y, m)),
                Status = AccountingPeriodStatus.Open,
                IsActive = true,
                CreatedDate = DateTime.UtcNow,
                IsFiscalYearEnd = m == 12
            });
        }

        // Saving is skipped when every month in the range already exists.
        if (toAdd.Count > 0)
        {
            context.AccountingPeriods.AddRange(toAdd);
            await context.SaveChangesAsync(ct);
        }
    }
}
