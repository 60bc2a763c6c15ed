using System;

namespace CYRIVIA.Desktop.Helpers;

public static class DateRangeHelper
{
    public static DateTime GetStartOfDay(DateTime date) => date.Date;

    /// <summary>
    /// Week boundaries come from TarihAraligi.HaftaBasi; the end of a week is always six days after
    /// its start.
    /// </summary>
    public static DateTime GetStartOfWeek(DateTime date) => TarihAraligi.HaftaBasi(date);

    public static DateTime GetEndOfWeek(DateTime date) => GetStartOfWeek(date).AddDays(6);

    public static DateTime GetStartOfLastWeek(DateTime date) => GetStartOfWeek(date).AddDays(-7);

    public static DateTime GetEndOfLastWeek(DateTime date) => GetStartOfLastWeek(date).AddDays(6);

    public static DateTime GetStartOfMonth(DateTime date) => new DateTime(date.Year, date.Month, 1);

    /// <summary>
    /// Going to the next month's first day and stepping back one day handles 28–31 day months, e.g.
    /// 1 Feb 2024 gives 29 Feb 2024.
    /// </summary>
    public static DateTime GetEndOfMonth(DateTime date) => GetStartOfMonth(date).AddMonths(1).AddDays(-1);
}
