namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Rapor, envanter vb. ekranlar için dönem (tarih aralığı) hesaplayıcı.
/// Tüm ekranlarda tek bir tanım; mali yıl başlangıcı ayarlardan okunur.
/// </summary>
public static partial class DateRangeHelper
{
    /// <summary>
    /// Verilen tarihin ait olduğu mali yılın (fiscal year) başlangıç tarihi.
    /// Mali yıl Mart→Şubat ise Haziran 2026 → 1 Mart 2026.
    /// Verilen tarih FiscalYearStartMonth'dan önceyse bir önceki mali yıl döner
    /// (örneğin Şubat 2026 → 1 Mart 2025).
    /// </summary>
    public static DateTime GetFiscalYearStart(DateTime date)
    {
        var fiscalMonth = UserPreferences.FiscalYearStartMonth;
        // Any month outside 1..12 falls back to January, so a bad preference never throws from the
        // DateTime constructor below.
        if (fiscalMonth < 1 || fiscalMonth > 12) fiscalMonth = 1; // Ocak default
        
        // Verilen tarihin mali yılı: month < fiscalMonth ise bir önceki yıla ait
        var fiscalYear = date.Month >= fiscalMonth ? date.Year : date.Year - 1;
        // Day 1 of the fiscal start month; with a March start, 15 Feb 2026 gives year 2025 and
        // returns 1 Mar 2025.
        return new DateTime(fiscalYear, fiscalMonth, 1);
    }

    /// <summary>
    /// Çeyreğin başlangıç (quarter start) tarihi: Q1=01.01, Q2=01.04, Q3=01.07, Q4=01.10.
    /// Verilen tarihin ait olduğu TAKVİM yılının çeyreğini döner.
    /// </summary>
    public static DateTime GetStartOfQuarter(DateTime date)
    {
        int quarter = (date.Month - 1) / 3; // 0, 1, 2, 3 (Q1, Q2, Q3, Q4)
        // Month index maps 0→1, 1→4, 2→7, 3→10; for August, (8-1)/3 = 2 gives 1 July.
        return new DateTime(date.Year, quarter * 3 + 1, 1);
    }

    /// <summary>
    /// Takvim ayının ilk günü. Ayın son günü için <see cref="GetEndOfMonth"/>
    /// kullanılır.
    /// </summary>
    public static DateTime GetStartOfMonth(DateTime today) => new(today.Year, today.Month, 1);

    /// <summary>
    /// Ayın son günü (ör. Mayıs 2026 → 31.05.2026, Şubat 2026 → 28.02.2026).
    /// </summary>
    public static DateTime GetEndOfMonth(DateTime today)
        => new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
}
