using CYRIVIA.Infrastructure.Pdks.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Pdks.Services;

/// <summary>
/// Resmî tatil ve pazar günü bilgisi — tatiller PDKS veritabanının OfficialHolidays tablosundan okunur.
/// </summary>
public class PdksHolidayService
{
    private readonly IDbContextFactory<PdksDbContext> _dbFactory;

    public PdksHolidayService(IDbContextFactory<PdksDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>Gün resmî tatil (yarım gün dahil) olarak kayıtlı mı?</summary>
    public async Task<bool> IsHolidayAsync(DateOnly date)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.OfficialHolidays.AnyAsync(h => h.Date == date);
    }

    public bool IsSunday(DateOnly date) => date.DayOfWeek == DayOfWeek.Sunday;
}
