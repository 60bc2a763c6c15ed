namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Tarih aralığı yardımcıları — raporlarda kullanılan dönem hesapları.
/// </summary>
public static class TarihAraligi
{
    public static DateTime Bugun() => DateTime.Today;

    /// Pzt..Paz; Pazartesi = 1. gün
    public static DateTime HaftaBasi(DateTime? bugun = null)
    {
        var d = (bugun ?? DateTime.Today).Date;
        // Moves back to Monday. Sunday (DayOfWeek 0) gives (0+6)%7 = 6 days back, and Monday (1)
        // gives 0.
        return d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
    }

    /// <summary>
    /// Uses calendar-year start (1 January of the given date's year), ignoring any time part.
    /// </summary>
    public static DateTime MaliYilBasi(DateTime? bugun = null)
    {
        var d = bugun ?? DateTime.Today;
        return new DateTime(d.Year, 1, 1);
    }

    /// Bitiş tarihi gün sonu hariç (..23:59:59) olarak aranır: bitiş + 1 gün.
    public static DateTime GunSonuHaricKesim(DateTime bitis) =>
        bitis.Date.AddDays(1);
}
