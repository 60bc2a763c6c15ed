/*
 * Gives day and week boundaries as dates. A week starts at whatever TarihAraligi.HaftaBasi returns
 * and ends six days later, and last week is that same span moved back seven days.
 */
using System;

namespace CYRIVIA.Desktop.Helpers;

public static partial class DateRangeHelper
{
    public static DateTime GetStartOfDay(DateTime date) => date.Date;

    public static DateTime GetStartOfWeek(DateTime date) => TarihAraligi.HaftaBasi(date);

    public static DateTime GetEndOfWeek(DateTime date) => GetStartOfWeek(date).AddDays(6);

    public static DateTime GetStartOfLastWeek(DateTime date) => GetStartOfWeek(date).AddDays(-7);

    public static DateTime GetEndOfLastWeek(DateTime date) => GetStartOfLastWeek(date).AddDays(6);
}
