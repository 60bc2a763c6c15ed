/*
 * Builds the attendance views for the personnel time-tracking screens: a monthly or weekly grid of
 * employees by day, the punch detail for one person on one day, and a list of who is currently at
 * work. Each public method opens its own short-lived context from the factory and reads attendance
 * logs with a single time-window query. It matches each log to a person by either personnel id or
 * enroll id, then hands session grouping, per-day calculation, shift detection and holiday checks
 * to the injected helpers. Log windows reach past the calendar day, from the previous evening into
 * the next morning, so shifts that cross midnight are fetched whole before sessions are assigned
 * to a day.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Pdks.Data;
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Services;

public class PdksDataService
{
    /// <summary>
    /// Indexed with month - 1, so month 1 gives the first name; the month must be 1 to 12.
    /// </summary>
    private static readonly string[] TurkishMonths =
    {
        "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
        "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"
    };

    /// <summary>
    /// Ordered Monday first; callers map Sunday to 6 and every other day to its DayOfWeek value
    /// minus one, so Wednesday (3) gives index 2.
    /// </summary>
    private static readonly string[] TurkishDayAbbreviations =
        { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };

    /// <summary>
    /// Uses the same Monday-first index as the abbreviations and supplies the full day name in the
    /// day detail panel.
    /// </summary>
    private static readonly string[] TurkishDayNames =
        { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

    /// <summary>
    /// A factory rather than one shared context, so each method creates and disposes its own
    /// context per call.
    /// </summary>
    private readonly IDbContextFactory<PdksDbContext> _dbFactory;
    private readonly PdksAttendanceCalculator _calculator;
    private readonly PdksHolidayService _holidayService;
    private readonly PdksShiftDetector _shiftDetector;

    public PdksDataService(
        IDbContextFactory<PdksDbContext> dbFactory,
        PdksAttendanceCalculator calculator,
        PdksHolidayService holidayService,
        PdksShiftDetector shiftDetector)
    {
        _dbFactory = dbFactory;
        _calculator = calculator;
        _holidayService = holidayService;
        _shiftDetector = shiftDetector;
    }

    // ═══════════════════════════════════════════════════════
    // Load and calculate monthly grid
    // Bulk prefetch logs + holidays in single queries,
    // calculate all cells in memory
    // ═══════════════════════════════════════════════════════
    public async Task<MonthlyGridVM> LoadGridAsync(int year, int month, string viewMode, string? weekStart, PdksEmployeeType? type, string? dept)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        DateOnly rangeStart, rangeEnd;
        string periodTitle;

        // Weekly mode is used only when viewMode is "weekly" and weekStart parses. Otherwise the
        // month given by year and month is shown, and viewMode is rewritten so the returned model
        // reports the mode that was actually built.
        if (viewMode == "weekly" && DateOnly.TryParse(weekStart, out var ws))
        {
            // Weekly mode: get the Monday of the week containing weekStart
            int daysFromMonday = ((int)ws.DayOfWeek - 1 + 7) % 7;
            // Worked example: a Sunday has DayOfWeek 0, so (0 - 1 + 7) % 7 = 6 and the range
            // starts six days earlier, on Monday; a Wednesday gives 2.
            rangeStart = ws.AddDays(-daysFromMonday);
            rangeEnd = rangeStart.AddDays(6);
            periodTitle = FormatWeekTitle(rangeStart, rangeEnd);
        }
        else
        {
            viewMode = "monthly";
            rangeStart = new DateOnly(year, month, 1);
            rangeEnd = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
            // A month outside 1 to 12 has already thrown in the DateOnly constructor above, before
            // the array is indexed.
            periodTitle = $"{TurkishMonths[month - 1]} {year}";
        }

        // 1. Fetch personnel with optional type filter
        var query = db.Personnel.Where(p => p.IsActive);
        
        // A null type or the enum's default value both mean no type filter.
        if (type.HasValue && type.Value != default(PdksEmployeeType))
        {
            query = query.Where(p => p.EmployeeType == type.Value);
        }

        if (!string.IsNullOrWhiteSpace(dept))
        {
            query = query.Where(p => p.Department == dept);
        }

        // Rows are appended in this order below, so this sort sets the grid's row order:
        // department, then first name, then last name.
        var personnelList = await query
            .OrderBy(p => p.Department)
            .ThenBy(p => p.FirstName)
            .ThenBy(p => p.LastName)
            .ToListAsync();

        // 2. BULK PREFETCH logs covering shift windows of ALL visible days
        //    Single query instead of N per-day queries
        var queryStart = rangeStart.ToDateTime(TimeOnly.MinValue)
            .AddDays(-1).AddHours(21); // 21:00 night before range start
        // For a range ending on the 30th, logs are read up to 08:00 on the following day,
        // exclusive, in addition to those from 21:00 before the first day.
        var queryEnd = rangeEnd.ToDateTime(TimeOnly.MinValue)
            .AddDays(1).AddHours(8); // 08:00 day after range end

        var logs = await db.AttendanceLogs
            .AsNoTracking()
            .Where(l => l.EventTime >= queryStart && l.EventTime < queryEnd)
            .OrderBy(l => l.EventTime)
            .ToListAsync();

        // 3. BULK PREFETCH holidays for the entire range
        var holidays = await LoadHolidaysForRange(db, rangeStart, rangeEnd);

        // 4. Build day columns
        var dayColumns = new List<DayColumnVM>();
        // Taken from the server clock and used only to set the IsToday flag on the matching
        // column.
        var today = DateOnly.FromDateTime(DateTime.Today);
        for (var date = rangeStart; date <= rangeEnd; date = date.AddDays(1))
        {
            var dayOfWeek = date.DayOfWeek;
            // Turns the day into the Monday-first index used by the abbreviation array.
            int colorIndex = dayOfWeek == DayOfWeek.Sunday ? 6 : (int)dayOfWeek - 1;
            // Holidays are already in memory, so each day only does a linear search of the short
            // list.
            var hol = holidays.FirstOrDefault(h => h.Date == date);
            dayColumns.Add(new DayColumnVM
            {
                Day = date.Day, Date = date, DayName = TurkishDayAbbreviations[colorIndex],
                IsSunday = dayOfWeek == DayOfWeek.Sunday, IsSaturday = dayOfWeek == DayOfWeek.Saturday,
                IsHoliday = hol != null, HolidayName = hol?.Name, IsToday = date == today
            });
        }

        // 5. MEMORY-CALCULATE all cells
        var employees = new List<EmployeeRowVM>();

        foreach (var person in personnelList)
        {
            // A log counts for this person if either id matches, so punches recorded only with the
            // device enroll id are still found.
            var personLogs = logs.Where(l => 
                l.PersonnelId == person.Id || l.EnrollId == person.EnrollId).ToList();
            
            // People with no logs in the window are left out of the grid instead of being shown as
            // empty rows.
            if (personLogs.Count == 0) continue;

            // The calculator gets this person's logs, including the spill-over hours before and
            // after the range, and the prefetched holidays, and returns the finished row.
            var row = _calculator.CalculateRange(personLogs, person, rangeStart, rangeEnd, holidays);
            employees.Add(row);
        }

        // 6. Fetch available departments
        var availableDepartments = await db.Personnel
            .Where(p => p.IsActive && p.Department != null)
            .Select(p => p.Department!)
            .Distinct()
            .OrderBy(d => d)
            .ToListAsync();

        // Year and Month echo the inputs even in weekly mode; WeekStart carries the Monday the
        // range was normalised to, formatted as yyyy-MM-dd.
        return new MonthlyGridVM
        {
            Year = year, Month = month,
            MonthName = TurkishMonths[month - 1],
            DayColumns = dayColumns,
            Employees = employees,
            ViewMode = viewMode,
            PeriodTitle = periodTitle,
            WeekStart = viewMode == "weekly" ? rangeStart.ToString("yyyy-MM-dd") : null,
            FilterType = type,
            FilterDepartment = dept,
            AvailableDepartments = availableDepartments
        };
    }

    // ═══════════════════════════════════════════════════════
    // Load day detail for slide panel
    // ═══════════════════════════════════════════════════════
    public async Task<DayDetailVM?> LoadDayDetailAsync(int personnelId, DateOnly date)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // An unknown id returns null here, before any log query runs.
        var personnel = await db.Personnel.FirstOrDefaultAsync(p => p.Id == personnelId);
        if (personnel == null) return null;

        var employeeType = personnel.EmployeeType;
        DateTime queryStart;
        DateTime queryEnd;

        // Window from 21:00 the day before to 08:00 the day after
        queryStart = date.AddDays(-1).ToDateTime(new TimeOnly(21, 0));
        // For the 10th, the window runs from 21:00 on the 9th up to 08:00 on the 11th, exclusive,
        // which matches the grid's edges.
        queryEnd = date.AddDays(1).ToDateTime(new TimeOnly(8, 0));

        var rawLogs = await db.AttendanceLogs
            .AsNoTracking()
            .Where(l => (l.PersonnelId == personnelId || l.EnrollId == personnel.EnrollId) &&
                        l.EventTime >= queryStart && l.EventTime < queryEnd)
            .OrderBy(l => l.EventTime)
            .ToListAsync();

        // GroupLogsIntoSessions groups the crossing shifts
        var sessions = PdksAttendanceCalculator.GroupLogsIntoSessions(rawLogs);
        var targetLogs = new List<PdksAttendanceLog>();

        // Extract only the session that belongs to this calendar day
        foreach (var session in sessions)
        {
            // Each session is assigned to a single day according to the employee type. Only
            // sessions that land on the requested date are kept, so a night shift begun the
            // previous evening can count here, while punches belonging to the neighbouring days in
            // the window are dropped.
            var assignedDay = _calculator.AssignSessionToDay(session, employeeType);
            if (assignedDay == date)
            {
                targetLogs.AddRange(session);
            }
        }

        // Re-sorted because several matching sessions may have been concatenated.
        targetLogs = targetLogs.OrderBy(l => l.EventTime).ToList();

        var dayOfWeek = date.DayOfWeek;
        int colorIndex = dayOfWeek == DayOfWeek.Sunday ? 6 : (int)dayOfWeek - 1;

        // Use cleanly grouped specific ShiftType given the EmployeeType
        var shiftType = PdksShiftType.Unknown;
        TimeOnly? firstTime = null;
        TimeOnly? lastTime = null;

        if (targetLogs.Count > 0)
        {
            firstTime = TimeOnly.FromDateTime(targetLogs.First().EventTime);
            // With a single punch, lastTime stays null; this hides the exit time and skips the net
            // time block below.
            lastTime = targetLogs.Count > 1 ? TimeOnly.FromDateTime(targetLogs.Last().EventTime) : null;
            // The shift is detected from the first punch's time of day alone.
            shiftType = _shiftDetector.DetectShift(firstTime.Value, employeeType);
        }

        // Punch log with inter-punch durations
        var punches = new List<PunchDetailVM>();
        DateTime? prevTime = null;
        foreach (var log in targetLogs)
        {
            var logDay = DateOnly.FromDateTime(log.EventTime);
            // Punches on another calendar day, such as the previous evening of a night shift, get
            // a dd.MM label.
            string? dateLabel = logDay != date ? logDay.ToString("dd.MM") : null;

            string? durationText = null;
            // The first punch has no predecessor, so it gets no duration.
            if (prevTime != null)
                durationText = FormatDurationHMS(log.EventTime - prevTime.Value);

            punches.Add(new PunchDetailVM
            {
                Time = log.EventTime.ToString("HH:mm:ss"),
                DeviceName = log.DeviceName ?? $"Cihaz {log.DeviceId}",
                VerifyMode = PdksAttendanceCalculator.GetVerifyModeName(log.VerifyMode),
                DeviceModeCss = PdksAttendanceCalculator.GetDeviceModeCss(log.DeviceMode),
                DateLabel = dateLabel,
                DurationFromPrevious = durationText,
                EventDateTime = log.EventTime.ToString("s")
            });
            prevTime = log.EventTime;
        }

        // The shift's boundaries feed the variance check, and its break minutes feed the net time.
        var (shiftStart, shiftEnd) = _shiftDetector.GetShiftTimes(shiftType);
        var breakMin = _shiftDetector.GetBreakMinutes(shiftType);

        int netMinutes = 0;
        var statusFlags = PdksAttendanceStatus.None;

        // In the DayDetail view we show sequential punches, calculate true net time
        if (targetLogs.Count >= 2 && firstTime != null && lastTime != null)
        {
            // Subtract the shift's break minutes
            var firstDt = targetLogs.First().EventTime;
            var lastDt = targetLogs.Last().EventTime;
            // Worked example: a first punch at 07:55 and a last at 17:10 give 555 minutes; with a
            // 60 minute break that is 495 net. Math.Max keeps short days at 0 when the break
            // exceeds the elapsed time.
            var brutMin = (int)(lastDt - firstDt).TotalMinutes;
            netMinutes = Math.Max(0, brutMin - breakMin);

            // Exact Flow & Variance check
            bool inVariance = false;
            bool outVariance = false;
            
            // Employees of type Other skip the comparison, so this block never flags them as
            // Anomaly.
            if (employeeType != PdksEmployeeType.Other)
            {
                var diffIn = MinutesDifference(firstTime.Value, shiftStart);
                var diffOut = MinutesDifference(lastTime.Value, shiftEnd);
                inVariance = diffIn > 60;
                // Only a gap strictly greater than 60 minutes at either end is flagged; exactly 60
                // is not.
                outVariance = diffOut > 60;
            }

            if (inVariance || outVariance)
                statusFlags |= PdksAttendanceStatus.Anomaly;
        }
        else if (targetLogs.Count == 1)
        {
            // One punch marks a missing exit; zero punches leave the flags at None.
            statusFlags |= PdksAttendanceStatus.MissingExit;
        }

        // Normal is set only when nothing else was flagged and punches exist. The Sunday and
        // holiday flags are added afterwards, so they combine with Normal, Anomaly or MissingExit.
        if (statusFlags == PdksAttendanceStatus.None && targetLogs.Count > 0)
            statusFlags = PdksAttendanceStatus.Normal;

        // Here the holiday check runs once for the single date, whereas the grid prefetches
        // holidays for the whole range.
        var isHoliday = await _holidayService.IsHolidayAsync(date);
        if (_holidayService.IsSunday(date) && targetLogs.Count > 0)
            statusFlags |= PdksAttendanceStatus.SundayWork;
        if (isHoliday && targetLogs.Count > 0)
            statusFlags |= PdksAttendanceStatus.HolidayWork;

        var statusText = BuildDetailStatusText(statusFlags);

        bool hasPhoto = false;

        return new DayDetailVM
        {
            PersonnelId = personnelId,
            HasPhoto = hasPhoto,
            EmployeeName = personnel.FullName,
            DateText = date.ToString("dd.MM.yyyy"),
            DayName = TurkishDayNames[colorIndex],
            FirstSeenTime = firstTime?.ToString("HH:mm"),
            LastSeenTime = lastTime?.ToString("HH:mm"),
            Department = personnel.Department,
            ShiftText = _shiftDetector.GetShiftDisplayName(shiftType),
            NetTimeText = PdksAttendanceCalculator.FormatDuration(netMinutes),
            StatusText = statusText,
            StatusCssClass = PdksAttendanceCalculator.GetStatusCssClass(statusFlags),
            EmployeeType = employeeType,
            Punches = punches
        };
    }

    // ═══════════════════════════════════════════════════════
    // Load Active Personnel — "Who is currently at work?"
    // ═════════════════════════════════════════════════════════
    public async Task<ActivePersonnelResult> LoadActivePersonnelAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // now bounds the log query, while today sets the midnight cut-off used to pick sessions.
        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var todayStart = today.ToDateTime(TimeOnly.MinValue);

        // 18:00 prev day up to now. Captures long 12 hour shift blocks
        var queryStart = today.AddDays(-1).ToDateTime(new TimeOnly(18, 0));

        var allLogs = await db.AttendanceLogs
            .AsNoTracking()
            .Where(l => l.EventTime >= queryStart && l.EventTime <= now)
            .OrderBy(l => l.EventTime)
            .ToListAsync();

        // Both id kinds are collected so the personnel lookup finds people whose logs carry only
        // one of them.
        var personnelIds = allLogs.Select(l => l.PersonnelId).Distinct().ToList();
        var enrollIds = allLogs.Select(l => l.EnrollId).Distinct().ToList();

        var personnelList = await db.Personnel
            .Where(p => p.IsActive &&
                       (personnelIds.Contains(p.Id) || enrollIds.Contains(p.EnrollId)))
            .ToListAsync();

        var items = new List<ActivePersonnelItem>();

        foreach (var person in personnelList.OrderBy(p => p.Department).ThenBy(p => p.FirstName))
        {
            var personLogs = allLogs.Where(l =>
                l.PersonnelId == person.Id || l.EnrollId == person.EnrollId).OrderBy(l => l.EventTime).ToList();

            if (personLogs.Count == 0) continue;

            var sessions = PdksAttendanceCalculator.GroupLogsIntoSessions(personLogs);
            List<PdksAttendanceLog>? activeSession = null;

            // Find the last session that has a punch TODAY
            foreach (var session in sessions)
            {
                // The variable is overwritten on each match, so the last session with any punch at
                // or after today's midnight wins. A person whose sessions all lie before midnight
                // is not listed.
                if (session.Any(l => l.EventTime >= todayStart))
                {
                    activeSession = session;
                }
            }

            if (activeSession != null && activeSession.Count > 0)
            {
                var firstLog = activeSession.First();
                var entryDate = DateOnly.FromDateTime(firstLog.EventTime);
                var entryTime = firstLog.EventTime.ToString("HH:mm");

                // If Active Session started yesterday, show a tiny footnote label (e.g. 15.04)
                string? entryDateLabel = entryDate != today ? entryDate.ToString("dd.MM") : null;

                var lastLog = activeSession.Last();
                // A single-punch session shows no last time.
                string? lastTime = activeSession.Count > 1 ? lastLog.EventTime.ToString("HH:mm") : null;

                // Fetch explicit shift boundaries
                var shiftType = person.EmployeeType;
                var detectedShift = _shiftDetector.DetectShift(TimeOnly.FromDateTime(firstLog.EventTime), shiftType);
                var shiftTimes = _shiftDetector.GetShiftTimes(detectedShift);

                // When the last punch came from an exit-only device, the person is dropped if the
                // exit looks like the end of their shift. Otherwise they stay listed with the
                // break status.
                bool isExitOnly = lastLog.DeviceMode == PdksDeviceMode.ExitOnly;

                if (isExitOnly)
                {
                    var lastLogTime = TimeOnly.FromDateTime(lastLog.EventTime);
                    bool isLunch = false;

                    if (detectedShift == PdksShiftType.Night)
                    {
                        // For night shifts, an exit between 05:00 and 12:00 drops the person.
                        isLunch = lastLogTime >= new TimeOnly(5, 0) && lastLogTime < new TimeOnly(12, 0);
                    }
                    else
                    {
                        // Minus buffer up to 1 hr for early missed clock-outs
                        var diff = (int)(lastLogTime.ToTimeSpan().TotalMinutes - shiftTimes.Item2.ToTimeSpan().TotalMinutes);
                        // Plain minute subtraction with no midnight wrap. If the shift ended at
                        // 17:00, an exit at 16:15 gives -45 and drops the person, while an exit at
                        // 12:30 gives -270 and keeps them.
                        isLunch = diff >= -60;
                    }

                    if (isLunch)
                    {
                        continue; // Exclude this person from the active list
                    }
                }

                // Only exit-only last punches that did not drop the person reach this line with
                // "molada"; all others are "iceride".
                var statusStr = isExitOnly ? "molada" : "iceride";

                items.Add(new ActivePersonnelItem
                {
                    Name = person.FullName,
                    Department = person.Department ?? "-",
                    EntryTime = entryTime,
                    EntryDateLabel = entryDateLabel,
                    LastTime = lastTime,
                    PunchCount = activeSession.Count,
                    Status = statusStr,
                    EntrySortKey = firstLog.EventTime.ToString("o"),
                    LastSortKey = lastLog.EventTime.ToString("o")
                });
            }
        }

        return new ActivePersonnelResult
        {
            Count = items.Count,
            Personnel = items
        };
    }

    // ═════════════════════════════════════════════════════════
    // HELPER METHODS
    // ═════════════════════════════════════════════════════════
    private static async Task<List<PdksOfficialHoliday>> LoadHolidaysForRange(
        PdksDbContext db, DateOnly start, DateOnly end)
    {
        // Both ends are inclusive; the list is ordered by date.
        return await db.OfficialHolidays
            .Where(h => h.Date >= start && h.Date <= end)
            .OrderBy(h => h.Date)
            .ToListAsync();
    }

    /// <summary>
    /// The same month gives "3-9 &lt;month&gt; &lt;year&gt;"; months in the same year give "28
    /// &lt;month&gt; - 5 &lt;month&gt; &lt;year&gt;"; a week crossing the new year shows both
    /// years.
    /// </summary>
    private static string FormatWeekTitle(DateOnly start, DateOnly end)
    {
        if (start.Month == end.Month)
            return $"{start.Day}-{end.Day} {TurkishMonths[start.Month - 1]} {start.Year}";
        if (start.Year == end.Year)
            return $"{start.Day} {TurkishMonths[start.Month - 1]} - {end.Day} {TurkishMonths[end.Month - 1]} {start.Year}";
        return $"{start.Day} {TurkishMonths[start.Month - 1]} {start.Year} - {end.Day} {TurkishMonths[end.Month - 1]} {end.Year}";
    }

    private static int MinutesDifference(TimeOnly a, TimeOnly b)
    {
        int diff = Math.Abs((int)(a.ToTimeSpan().TotalMinutes - b.ToTimeSpan().TotalMinutes));
        // Worked example: 23:30 against 00:15 gives a raw gap of 1395 minutes, and min(1395, 45) =
        // 45.
        return Math.Min(diff, 1440 - diff); // Wrap around midnight
    }

    private static string FormatDurationHMS(TimeSpan ts)
    {
        // Hours come from TotalHours truncated, so spans over a day show as, for example,
        // 26:05:00; minutes and seconds are the component parts.
        int h = (int)ts.TotalHours;
        int m = ts.Minutes;
        int s = ts.Seconds;
        return $"{h}:{m:D2}:{s:D2}";
    }

    private static string BuildDetailStatusText(PdksAttendanceStatus status)
    {
        // Missing punch flags take priority, so a single-punch Sunday shows only the missing-exit
        // text.
        if (status.HasFlag(PdksAttendanceStatus.MissingExit)) return "Eksik Çıkış";
        if (status.HasFlag(PdksAttendanceStatus.MissingEntry)) return "Eksik Giriş";

        var parts = new List<string>();
        if (status.HasFlag(PdksAttendanceStatus.Anomaly)) parts.Add("Vardiya Farkı (±1s+)");
        if (status.HasFlag(PdksAttendanceStatus.Normal)) parts.Add("Normal");
        if (status.HasFlag(PdksAttendanceStatus.SundayWork)) parts.Add("Pazar Çalışma");
        if (status.HasFlag(PdksAttendanceStatus.HolidayWork)) parts.Add("Tatil Çalışma");

        // Returns an empty string when no flag is set, which is the case for a day with no punches
        // that is neither Sunday nor a holiday.
        return parts.Count > 0 ? string.Join(", ", parts) : "";
    }
}
