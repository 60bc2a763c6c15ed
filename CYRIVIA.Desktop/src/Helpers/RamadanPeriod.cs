namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Ramazan ayı tarihlerine göre aktif periyot.
/// Periyot, Ramazan'ın başlangıcından iki ay önce başlar ve Ramazan'ın son günüyle biter.
/// </summary>
public static class RamadanPeriod
{
    /// <summary>
    /// Entries are ordered by date and searched front to back, so a new period must keep that
    /// order. Each pair is the Ramadan start and last day.
    /// </summary>
    private static readonly (DateTime Start, DateTime End)[] DefaultPeriods =
    [
        (new(2024, 3, 12), new(2024, 4, 12)),
        (new(2025, 3, 1), new(2025, 3, 31)),
        (new(2026, 2, 18), new(2026, 3, 22)),
        (new(2027, 2, 8), new(2027, 3, 11)),
        (new(2028, 1, 28), new(2028, 2, 28)),
        (new(2029, 1, 16), new(2029, 2, 16)),
        (new(2030, 1, 6), new(2030, 2, 5)),
    ];

    /// <summary>
    /// Referans tarihin bittiği ya da ondan sonra biten ilk Ramazan'a ait periyodu döner;
    /// <paramref name="previous"/> ile bir önceki periyodu. Listenin ötesindeki tarihler son periyodu verir.
    /// </summary>
    public static (DateTime Start, DateTime End) Get(DateTime referenceDate, bool previous = false)
    {
        (DateTime Start, DateTime End) current = default;
        (DateTime Start, DateTime End) prior = default;

        // The first entry whose end is on or after the reference date is taken as current. A date
        // on the end day itself still counts as that period.
        for (var i = 0; i < DefaultPeriods.Length; i++)
        {
            var (_, end) = DefaultPeriods[i];
            if (referenceDate <= end)
            {
                current = DefaultPeriods[i];
                // For the first entry there is no earlier one, so the previous period falls back
                // to the same entry.
                prior = i > 0 ? DefaultPeriods[i - 1] : DefaultPeriods[i];
                break;
            }
            // Remembers the last passed entry; it is overwritten by the break branch when a match
            // is found.
            prior = DefaultPeriods[i];
        }
        // No entry matched, so the date lies beyond the list and the last entry, with its
        // predecessor, is used.
        if (current.Start == default)
        {
            current = DefaultPeriods[^1];
            prior = DefaultPeriods.Length > 1 ? DefaultPeriods[^2] : DefaultPeriods[^1];
        }

        var period = previous ? prior : current;
        // The period opens two months before Ramadan starts. Example: the 2026 entry gives 18 Dec
        // 2025 to 22 Mar 2026.
        return (period.Start.AddMonths(-2), period.End);
    }
}
