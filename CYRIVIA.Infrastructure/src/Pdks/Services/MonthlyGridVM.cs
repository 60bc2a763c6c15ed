/*
 * View models for an attendance grid shown per month or per week: the grid carries day columns and
 * employee rows, each row maps day numbers to cells, and a separate detail model lists one
 * employee's punches on one date. Navigation URLs, the period title and the selected filters
 * travel with the grid. All types are plain property bags with no behaviour. Non-nullable strings
 * start empty and lists start as empty instances.
 */
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Services;

public class MonthlyGridVM  
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = "";
    public List<DayColumnVM> DayColumns { get; set; } = new();
    public List<EmployeeRowVM> Employees { get; set; } = new();
    public string? PrevUrl { get; set; }
    public string? NextUrl { get; set; }

    public string ViewMode { get; set; } = "monthly"; // monthly veya weekly
    public string? WeekStart { get; set; } // Haftalık görünüm için başlangıç tarihi
    public string PeriodTitle { get; set; } = ""; // "Ocak 2026" veya "05/01-06/01"

    // FİLTRELEME İÇİN
    public List<string>? AvailableDepartments { get; set; } = new();
    /// <summary>
    /// Nullable, so an unset type filter is kept apart from every enum value.
    /// </summary>
    public PdksEmployeeType? FilterType { get; set; }
    public string? FilterDepartment { get; set; }
}

public class DayColumnVM
{
    public int Day { get; set; }
    public DateOnly Date { get; set; }
    public string DayName { get; set; } = "";
    public bool IsSunday { get; set; }
    public bool IsSaturday { get; set; }
    public bool IsHoliday { get; set; }
    public string? HolidayName { get; set; }
    public bool IsToday { get; set; }
}

public class EmployeeRowVM
{
    public int PersonnelId { get; set; }
    public string? Department { get; set; }
    public PdksEmployeeType EmployeeType { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Keyed by day number, the same int that DayColumnVM.Day and DayCellVM.Day hold, so a column
    /// finds its cell by that number; a day with no entry has no cell.
    /// </summary>
    public Dictionary<int, DayCellVM> Days { get; set; } = new();
    public int WorkDays { get; set; }
    public int LateDays { get; set; }
    /// <summary>
    /// Kept as formatted text, starting at "0:00", while the per-cell durations below are integer
    /// minutes.
    /// </summary>
    public string TotalHours { get; set; } = "0:00";
}

public class DayCellVM
{
    public int Day { get; set; }
    public string? FirstSeen { get; set; }
    public string? LastSeen { get; set; }
    public PdksAttendanceStatus Status { get; set; }
    public PdksShiftType ShiftType { get; set; }
    public string StatusText { get; set; } = "";
    public string CssClass { get; set; } = "";
    /// <summary>
    /// All four durations are whole minutes, not hours.
    /// </summary>
    public int NetWorkMinutes { get; set; }
    public int OvertimeMinutes { get; set; }
    public int LateMinutes { get; set; }
    public int EarlyExitMinutes { get; set; }
    public int PunchCount { get; set; }
    /// <summary>
    /// Stored apart from PunchCount, so the data flag and the punch total are set independently.
    /// </summary>
    public bool HasData { get; set; }
}

public class DayDetailVM
{
    public int PersonnelId { get; set; }
    public string EmployeeName { get; set; } = "";
    public string DateText { get; set; } = "";
    public string DayName { get; set; } = "";
    public string? Department { get; set; }
    public PdksEmployeeType EmployeeType { get; set; }
    public bool HasPhoto { get; set; }
    public string ShiftText { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string StatusCssClass { get; set; } = "";
    public string? FirstSeenTime { get; set; }
    public string? LastSeenTime { get; set; }
    public List<PunchDetailVM> Punches { get; set; } = new();
    public string NetTimeText { get; set; } = "";
}

public class PunchDetailVM
{
    public string Time { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string VerifyMode { get; set; } = "";
    public string DeviceModeCss { get; set; } = "";
    /// <summary>
    /// Nullable, so a punch can carry no gap text.
    /// </summary>
    public string? DurationFromPrevious { get; set; }

    /// <summary>
    /// Date and time values here stay strings like Time rather than DateTime, so their format is
    /// fixed by whoever fills them.
    /// </summary>
    public string? DateLabel { get; set; }
    public string? EventDateTime { get; set; }
}
