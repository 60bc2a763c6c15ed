/*
 * Extension helpers that derive day, week, month and year boundaries from a DateTime and format it
 * with fixed dd.MM.yyyy patterns.
 */
using System;

namespace CYRIVIA.Shared.Extensions;

public static class DateTimeExtensions
{
    public static DateTime StartOfDay(this DateTime date)
    {
        return date.Date;
    }

    public static DateTime EndOfDay(this DateTime date)
    {
        // Returns the last tick of the day (23:59:59.9999999), so an inclusive <= comparison
        // covers the whole day.
        return date.Date.AddDays(1).AddTicks(-1);
    }

    public static DateTime StartOfWeek(this DateTime date)
    {
        // Hafta Pazartesi başlar (ISO).
        // diff = (7 + (DOW-1)) % 7; DOW=Pzt → 0, Sal → 1, ..., Paz → 6.
        var diff = (7 + (int)date.DayOfWeek - 1) % 7;
        // For example, a Sunday gives diff 6, which moves back to the preceding Monday at
        // midnight.
        return date.AddDays(-diff).Date;
    }

    public static DateTime StartOfMonth(this DateTime date)
    {
        // The constructor produces a DateTimeKind of Unspecified, whatever the input's Kind.
        return new DateTime(date.Year, date.Month, 1);
    }

    public static DateTime EndOfMonth(this DateTime date)
    {
        return new DateTime(date.Year, date.Month, 1).AddMonths(1).AddTicks(-1);
    }

    public static DateTime StartOfYear(this DateTime date)
    {
        return new DateTime(date.Year, 1, 1);
    }

    public static int DaysBetween(this DateTime startDate, DateTime endDate)
    {
        // Times of day are dropped before subtracting, and the result is negative when endDate is
        // earlier than startDate.
        return (int)(endDate.Date - startDate.Date).TotalDays;
    }

    public static bool IsWeekend(this DateTime date)
    {
        return date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
    }

    public static string ToTurkishDate(this DateTime date)
    {
        return date.ToString("dd.MM.yyyy");
    }

    public static string ToTurkishDateTime(this DateTime date)
    {
        return date.ToString("dd.MM.yyyy HH:mm");
    }
}
