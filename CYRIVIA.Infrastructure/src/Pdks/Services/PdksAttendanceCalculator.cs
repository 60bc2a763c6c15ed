/*
 * Turns a person's raw attendance punches into per-day timesheet cells and range totals.
 * CalculateRange first splits all logs into time-ordered sessions with GroupLogsIntoSessions. It
 * then assigns each session to one calendar day with AssignSessionToDay, so a night shift's
 * after-midnight exit stays with the day it began. It runs CalculateDay for every date in the
 * range and sums the work days, minutes and anomaly days. The shift detector supplies shift type,
 * nominal start and end times and break length, and static helpers turn status flags and minute
 * counts into display text and CSS classes.
 */
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Services;

public class PdksAttendanceCalculator
{
    /// <summary>
    /// Source of shift classification, nominal shift times and break minutes for both day
    /// assignment and day calculation.
    /// </summary>
    private readonly PdksShiftDetector _shiftDetector;

    public PdksAttendanceCalculator(PdksShiftDetector shiftDetector)
    {
        _shiftDetector = shiftDetector;
    }

    /// <summary>
    /// Tek bir gune atanmis loglardan gun hucresi verisini hesaplar
    /// (ilk/son okutma, net calisma suresi, durum bayraklari).
    /// </summary>
    public DayCellVM CalculateDay(
        List<PdksAttendanceLog> dayLogs,
        PdksPersonnel personnel,
        DateOnly date,
        List<PdksOfficialHoliday> holidays)
    {
        // Starting state for a day with no punches; only the branches below change it.
        var cell = new DayCellVM { Day = date.Day, HasData = false, Status = PdksAttendanceStatus.None, ShiftType = PdksShiftType.Unknown };

        // Pazar kontrolu
        var isSunday = date.DayOfWeek == DayOfWeek.Sunday;

        // Resmi tatil kontrolu
        var isHoliday = holidays.Any(h => h.Date == date);

        // Pazar ve resmi tatil gunleri Dvs olamaz
        var isWeekday = !isSunday && !isHoliday;

        // With no punches, a past weekday becomes Absent ("Dvs"). A Sunday is checked before a
        // holiday, so a Sunday holiday gets the "sunday" class with status None. Today or a future
        // weekday returns the default cell.
        if (dayLogs.Count == 0)
        {
            // Dvs sadece Pazar ve tatil disindaki, gecmis gunlerde uygulanir
            if (isWeekday && date < DateOnly.FromDateTime(DateTime.Today))
            {
                cell.Status = PdksAttendanceStatus.Absent;
                cell.StatusText = "Dvs";
                cell.CssClass = GetStatusCssClass(PdksAttendanceStatus.Absent);
            }
            else if (isSunday)
            {
                cell.StatusText = "";
                cell.CssClass = "sunday";
            }
            else if (isHoliday)
            {
                cell.Status = PdksAttendanceStatus.Holiday;
                cell.StatusText = "";
                cell.CssClass = "holiday";
            }
            return cell;
        }

        // Sorting makes the first and last entries the earliest and latest punch regardless of
        // input order.
        var sorted = dayLogs.OrderBy(l => l.EventTime).ToList();
        cell.HasData = true;
        cell.PunchCount = sorted.Count;

        var firstLog = sorted.First();
        var lastLog = sorted.Last();
        var firstTime = TimeOnly.FromDateTime(firstLog.EventTime);
        var lastTime = TimeOnly.FromDateTime(lastLog.EventTime);

        cell.FirstSeen = firstTime.ToString("HH:mm");
        // A single punch has no distinct exit time, so LastSeen stays null.
        cell.LastSeen = sorted.Count > 1 ? lastTime.ToString("HH:mm") : null;

        var empType = personnel.EmployeeType;
        // The shift is classified from the first punch time only.
        cell.ShiftType = _shiftDetector.DetectShift(firstTime, empType);

        // Employees of type Other are marked Normal after recording punch times. No work minutes,
        // anomaly or Sunday/holiday flags are computed for them.
        if (empType == PdksEmployeeType.Other)
        {
            cell.Status = PdksAttendanceStatus.Normal;
            cell.StatusText = "";
            cell.CssClass = GetStatusCssClass(PdksAttendanceStatus.Normal);
            return cell;
        }

        var (normalStart, normalEnd) = _shiftDetector.GetShiftTimes(cell.ShiftType);
        var breakMin = _shiftDetector.GetBreakMinutes(cell.ShiftType);

        // Calisma suresi hesapla
        if (sorted.Count > 1)
        {
            // Net time is the span from first to last punch, truncated to whole minutes, minus the
            // shift break, and never below zero. For example, 08:05 to 17:10 is 545 minutes, which
            // a 60-minute break would reduce to 485.
            var totalMinutes = (int)(lastLog.EventTime - firstLog.EventTime).TotalMinutes;
            cell.NetWorkMinutes = Math.Max(0, totalMinutes - breakMin);
        }
        else
        {
            // One punch is treated as an entry with no exit.
            cell.Status |= PdksAttendanceStatus.MissingExit;
        }

        // Anomali kontrolu
        if (sorted.Count >= 2)
        {
            // MinutesDifference wraps around midnight, so a night shift's exit just after 00:00
            // compares correctly against a nominal end time near midnight.
            var entryDiff = MinutesDifference(firstTime, normalStart);
            var exitDiff = MinutesDifference(lastTime, normalEnd);

            // A deviation of more than 60 minutes, early or late, at either end flags an Anomaly.
            // CalculateRange counts these days as late days.
            if (entryDiff > 60 || exitDiff > 60)
            {
                cell.Status |= PdksAttendanceStatus.Anomaly;
            }
        }

        // Pazar calisma kontrolu
        if (isSunday)
        {
            // Sunday and holiday work are added on top of the other flags, so a day can be both
            // missing-exit and SundayWork.
            cell.Status |= PdksAttendanceStatus.SundayWork;
        }

        // Resmi tatil calisma kontrolu
        if (isHoliday)
        {
            cell.Status |= PdksAttendanceStatus.HolidayWork;
        }

        // Durum bayraklari birlestir
        if ((cell.Status & (PdksAttendanceStatus.MissingEntry | PdksAttendanceStatus.MissingExit | PdksAttendanceStatus.Anomaly)) == 0
            && cell.HasData)
        {
            // Normal is added only when no missing or anomaly flag is present, and it can coexist
            // with SundayWork or HolidayWork.
            cell.Status |= PdksAttendanceStatus.Normal;
        }

        cell.StatusText = GetStatusText(cell.Status);
        cell.CssClass = GetStatusCssClass(cell.Status);

        return cell;
    }

    /// <summary>
    /// Tarih araligindaki loglari alir, gece vardiyasi gun kesmesini duzeltir,
    /// gun bazli hucre verisi ve toplamlari olusturur
    /// </summary>
    public EmployeeRowVM CalculateRange(
        List<PdksAttendanceLog> allLogs,
        PdksPersonnel personnel,
        DateOnly rangeStart,
        DateOnly rangeEnd,
        List<PdksOfficialHoliday> holidays)
    {
        var row = new EmployeeRowVM { PersonnelId = personnel.Id, Name = personnel.FullName, Department = personnel.Department, EmployeeType = personnel.EmployeeType };
        var empType = personnel.EmployeeType;

        // Oturumlari (session) oluştur — gece vardiyasi gruplanir
        var sessions = GroupLogsIntoSessions(allLogs);

        // Her oturumu gun gunune ata
        var byDay = new Dictionary<DateOnly, List<PdksAttendanceLog>>();

        foreach (var session in sessions)
        {
            // A whole session goes to one day chosen from its first punch, even when its later
            // punches fall after midnight.
            var assignedDay = AssignSessionToDay(session, empType);
            // Sessions whose assigned day falls outside the requested range are dropped entirely.
            if (assignedDay < rangeStart || assignedDay > rangeEnd)
                continue;

            if (!byDay.ContainsKey(assignedDay))
                byDay[assignedDay] = new List<PdksAttendanceLog>();

            byDay[assignedDay].AddRange(session);
        }

        var workDays = 0;
        var workMinutes = 0;
        var lateDays = 0;

        // Every date in the range gets a cell, including days with no punches, so absences and
        // Sundays are rendered too.
        for (var date = rangeStart; date <= rangeEnd; date = date.AddDays(1))
        {
            byDay.TryGetValue(date, out var dayLogs);
            dayLogs ??= new List<PdksAttendanceLog>();

            var cell = CalculateDay(dayLogs, personnel, date, holidays);
            // Cells are keyed by day-of-month number, for example 5 for the 5th.
            row.Days[date.Day] = cell;

            // A day counts as worked only if it produced positive net minutes, so single-punch
            // days and Other-type days do not count.
            if (cell.HasData && cell.NetWorkMinutes > 0)
            {
                workDays++;
                workMinutes += cell.NetWorkMinutes;
            }
            if (cell.Status.HasFlag(PdksAttendanceStatus.Anomaly))
                lateDays++;
        }

        row.WorkDays = workDays;
        row.TotalHours = FormatHoursMinutes(workMinutes);
        row.LateDays = lateDays;

        return row;
    }

    /// <summary>
    /// Ayin 1-31 gunleri icin hucre verisi olusturur
    /// </summary>
    public EmployeeRowVM CalculateMonth(
        List<PdksAttendanceLog> monthLogs,
        PdksPersonnel personnel,
        int year,
        int month,
        List<PdksOfficialHoliday> holidays)
    {
        var rangeStart = new DateOnly(year, month, 1);
        // DaysInMonth gives the last day, so February gets 28 or 29 cells.
        var rangeEnd = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return CalculateRange(monthLogs, personnel, rangeStart, rangeEnd, holidays);
    }

    /// <summary>
    /// Loglari zaman sirasina gore oturumlara (session) ayirir.
    /// Iki log arasindaki fark 6 saati gecerse yeni oturum baslar.
    /// Gece vardiyasinda (onceki log 21:00+ ve sonraki log ertesi gun 08:00 oncesi) tolerans 10 saattir.
    /// </summary>
    public static List<List<PdksAttendanceLog>> GroupLogsIntoSessions(List<PdksAttendanceLog> logs)
    {
        var sessions = new List<List<PdksAttendanceLog>>();
        // Empty input yields an empty list, which is why CalculateRange then produces only no-data
        // cells.
        if (logs.Count == 0) return sessions;

        var sorted = logs.OrderBy(l => l.EventTime).ToList();
        var current = new List<PdksAttendanceLog> { sorted[0] };

        for (int i = 1; i < sorted.Count; i++)
        {
            var diff = sorted[i].EventTime - sorted[i - 1].EventTime;

            // Gece vardiyasi gap toleransi:
            // Onceki log 21:00 sonrasi ve
            // mevcut log sonraki bir gunde 08:00 oncesi → gap 10 saate kadar tolere edilir
            var prevTime = TimeOnly.FromDateTime(sorted[i - 1].EventTime);
            var currTime = TimeOnly.FromDateTime(sorted[i].EventTime);
            // This is true whenever the current punch's calendar date is later than the previous
            // punch's date.
            var isSameDayOrNextDay = DateOnly.FromDateTime(sorted[i].EventTime) > DateOnly.FromDateTime(sorted[i - 1].EventTime);

            bool isNightShiftException = isSameDayOrNextDay
                && prevTime >= new TimeOnly(21, 0) && currTime < new TimeOnly(8, 0);

            // Mevcut oturumun ilk okutmasi 05:00-20:59 arasindaysa
            // gece vardiyasi toleransi uygulanmaz
            if (isNightShiftException && current.Count > 0)
            {
                var sessionFirstTime = TimeOnly.FromDateTime(current[0].EventTime);
                // Example: a session opened at 22:00 with its next punch at 06:30 the following
                // day has an 8.5-hour gap. That is within 10 hours, so it stays one session. Had
                // the session opened at 14:00, the tolerance would be cancelled and the 6-hour
                // limit would split it.
                if (sessionFirstTime >= new TimeOnly(5, 0) && sessionFirstTime < new TimeOnly(21, 0))
                    isNightShiftException = false;
            }

            int maxGapHours = isNightShiftException ? 10 : 6;
            // The gap must strictly exceed the limit, so exactly 6 (or 10) hours keeps the punches
            // together.
            if (diff.TotalHours > maxGapHours)
            {
                sessions.Add(current);
                current = new List<PdksAttendanceLog>();
            }
            current.Add(sorted[i]);
        }
        if (current.Count > 0) sessions.Add(current);

        return sessions;
    }

    /// <summary>
    /// Oturumu gun gunune atar (gece vardiyasinda):
    ///   21:00+ giris → o gun
    ///   04:00-20:59 giris → o gun
    ///   00:00-04:00 arasi giris (gece vardiyasi cikisi) → onceki gun
    /// </summary>
    public DateOnly AssignSessionToDay(List<PdksAttendanceLog> session, PdksEmployeeType employeeType)
    {
        var firstLog = session.First();
        var firstTime = TimeOnly.FromDateTime(firstLog.EventTime);
        var firstDate = DateOnly.FromDateTime(firstLog.EventTime);
        // Day assignment changes only when the detector classifies the first punch as a Night
        // shift.
        var shiftType = _shiftDetector.DetectShift(firstTime, employeeType);

        // Gece vardiyasi kurali:
        // Gunduz yapiyorsa → gun yapiyor say
        // Gece yapiyorsa → girisi o gune, cikisi ertesi gune
        if (shiftType == PdksShiftType.Night)
        {
            if (firstTime >= new TimeOnly(21, 0))
            {
                return firstDate; // 21:00+ giris → o gun
            }
            if (firstTime < new TimeOnly(4, 0))
            {
                // Example: a Night session starting 02:30 on the 10th is assigned to the 9th. A
                // Night session starting between 04:00 and 20:59 keeps its own date.
                return firstDate.AddDays(-1); // 00:00-04:00 giris → onceki gun
            }
        }

        // Gunduz vardiyasi → firstDate
        return firstDate;
    }

    /// <summary>
    /// Flags are checked in priority order: missing punches first, then anomaly, Sunday work,
    /// holiday work, normal, absent and holiday. A cell with several flags shows only the first
    /// match.
    /// </summary>
    public static string GetStatusCssClass(PdksAttendanceStatus status)
    {
        if (status.HasFlag(PdksAttendanceStatus.MissingExit) || status.HasFlag(PdksAttendanceStatus.MissingEntry))
            return "status-missing";
        if (status.HasFlag(PdksAttendanceStatus.Anomaly))
            return "status-anomaly";
        if (status.HasFlag(PdksAttendanceStatus.SundayWork))
            return "status-sunday-work";
        if (status.HasFlag(PdksAttendanceStatus.HolidayWork))
            return "status-holiday-work";
        if (status.HasFlag(PdksAttendanceStatus.Normal))
            return "status-normal";
        if (status.HasFlag(PdksAttendanceStatus.Absent))
            return "status-absent";
        if (status.HasFlag(PdksAttendanceStatus.Holiday))
            return "status-holiday";
        return "";
    }

    /// <summary>
    /// Only missing-exit, missing-entry and absent produce a short label. All other statuses give
    /// an empty string.
    /// </summary>
    private static string GetStatusText(PdksAttendanceStatus status)
    {
        if (status.HasFlag(PdksAttendanceStatus.MissingExit)) return "EkCk";
        if (status.HasFlag(PdksAttendanceStatus.MissingEntry)) return "EkGr";
        if (status.HasFlag(PdksAttendanceStatus.Absent)) return "Dvs";
        return "";
    }

    private static int MinutesDifference(TimeOnly a, TimeOnly b)
    {
        // Example: 23:30 vs 00:30 gives a raw difference of 1380 minutes, and the smaller way
        // around the clock is 60.
        var diff = Math.Abs((int)(a.ToTimeSpan().TotalMinutes - b.ToTimeSpan().TotalMinutes));
        return Math.Min(diff, 1440 - diff);
    }

    public static string FormatHoursMinutes(int totalMinutes)
    {
        // Example: 485 minutes becomes "8:05", with minutes always padded to two digits.
        var hours = totalMinutes / 60;
        var mins = totalMinutes % 60;
        return $"{hours}:{mins:D2}";
    }

    public static string FormatDuration(int totalMinutes)
    {
        // Zero or negative input gives "0dk". Otherwise 485 gives "8s 05dk", 120 gives "2s" and 45
        // gives "45dk".
        if (totalMinutes <= 0) return "0dk";
        var hours = totalMinutes / 60;
        var mins = totalMinutes % 60;
        if (hours > 0 && mins > 0) return $"{hours}s {mins:D2}dk";
        if (hours > 0) return $"{hours}s";
        return $"{mins}dk";
    }

    /// <summary>
    /// Cihazin verify_mode degerlerini Turkce'ye cevirir
    /// </summary>
    public static string GetVerifyModeName(int verifyMode) => verifyMode switch
    {
        0 => "Parmak İzi",
        1 => "Kart",
        2 => "Şifre",
        8 => "Yüz",
        13 => "QR Kod",
        _ => $"Mod {verifyMode}"
    };

    /// <summary>Cihaz mod CSS classi (Entry/Exit/Both)</summary>
    public static string GetDeviceModeCss(PdksDeviceMode mode) => mode switch
    {
        PdksDeviceMode.EntryOnly => "entry",
        PdksDeviceMode.ExitOnly => "exit",
        PdksDeviceMode.Both => "both",
        _ => "both",
    };
}
