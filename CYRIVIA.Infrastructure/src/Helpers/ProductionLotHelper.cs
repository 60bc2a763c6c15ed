/*
 * Builds production batch numbers and chooses the shift letter used in them.
 * GenerateBatchNumberAsync reads every batch number that starts with the two-digit year and takes
 * the highest numeric tail plus one, so the sequence is shared by all shifts in a year.
 * ResolveShiftLetterAsync supplies the letter, from an explicit shift or by matching the start
 * time against active shift windows. The generator takes the letter as an argument, so it has to
 * be resolved first.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Infrastructure.Helpers;

public static class ProductionLotHelper
{
    /// <summary>
    /// Yıl içinde tüm vardiyalar için ortak, sıralı artan parti numarası üretir.
    /// Örnek: 26A0001, 26B0002, 26A0003
    /// </summary>
    public static async Task<string> GenerateBatchNumberAsync(
        CyriviaDbContext context, DateTime date, char shiftLetter)
    {
        var year2 = (date.Year % 100).ToString("D2");

        // Mevcut en yüksek sıra numarasını sorgula - sadece "YY" ile başlayanları say.
        var existing = await context.ProductionBatches
            .Where(pb => pb.BatchNumber.StartsWith(year2))
            .Select(pb => pb.BatchNumber)
            .ToListAsync();

        // Son numarayı integer olarak ayıkla
        int maxSeq = 0;
        // For example, "26A0027" gives Substring(3) "0027", which is 27. Tails that are not
        // numeric are skipped, and with no rows maxSeq stays 0, so the first number is 0001.
        foreach (var bn in existing)
        {
            // "YYA####" veya "YYB####" formatı (tire YOK, YY+1harf+4 sıra)
            if (bn.Length > 3 && int.TryParse(bn.Substring(3), out var seq))
            {
                if (seq > maxSeq) maxSeq = seq;
            }
        }

        // With a maximum of 27 and shift 'B', this yields "26B0028". D4 is only a minimum width,
        // so sequence 10000 prints five digits.
        return LotNumberGenerator.GenerateProductionLot(date.Year, shiftLetter, maxSeq + 1);
    }

    public static async Task<char> ResolveShiftLetterAsync(
        CyriviaDbContext context,
        int? shiftId,
        DateTime startDate)
    {
        if (shiftId.HasValue)
        {
            var shift = await context.ShiftDefinitions
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == shiftId.Value);

            // The explicit shift is used even if it is inactive. A default '\0' letter means unset
            // and falls through to time matching.
            if (shift is not null && shift.ShiftLetter != default)
            {
                return shift.ShiftLetter;
            }
        }

        var tod = startDate.TimeOfDay;

        var shifts = await context.ShiftDefinitions
            .AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.SortOrder)
            .ToListAsync();

        foreach (var shift in shifts)
        {
            var start = shift.StartTime;
            // An EndTime of midnight is stored as zero, so it becomes 24h and a 16:00–00:00 shift
            // keeps end > start.
            var end = shift.EndTime == TimeSpan.Zero ? TimeSpan.FromHours(24) : shift.EndTime;

            // For a window that wraps past midnight, such as 22:00–06:00, end < start, so 02:30
            // matches through tod < end.
            var isMatch = end > start
                ? tod >= start && tod < end
                : tod >= start || tod < end;

            if (isMatch)
            {
                return shift.ShiftLetter;
            }
        }

        // If no window matches, the first active shift by SortOrder is used, or 'A' if there are
        // no active shifts.
        return shifts.FirstOrDefault()?.ShiftLetter ?? 'A';
    }
}
