/*
 * Plain data holders for the monthly PDKS grid: PdksDayColumn describes a day header,
 * PdksEmployeeRow holds one employee's totals and a list of PdksDayCell values, and PdksDayDetail
 * with its PdksPunchDetail list holds one employee-day in detail. SgkViolationDisplayItem is a row
 * of a separate violation list. They hold no logic; every value is set by whoever fills them.
 */
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Desktop.ViewModels.HR;

// Display rows of the PDKS monthly attendance grid, copied from the data service's grid models.

public class PdksDayColumn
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

public class PdksEmployeeRow
{
    public int PersonnelId { get; set; }
    public string Name { get; set; } = "";
    public string? Department { get; set; }
    public PdksEmployeeType EmployeeType { get; set; }
    public int WorkDays { get; set; }
    /// <summary>
    /// Total hours as text, "0:00" until set.
    /// </summary>
    public string TotalHours { get; set; } = "0:00";
    public int LateDays { get; set; }
    /// <summary>
    /// Starts empty; cells stay in the order they are added.
    /// </summary>
    public List<PdksDayCell> DayCells { get; set; } = new();
}

/// <summary>One employee-day; a day without data keeps only the day flags.</summary>
public class PdksDayCell
{
    public int Day { get; set; }
    public int PersonnelId { get; set; }
    public bool HasData { get; set; }
    public string? FirstSeen { get; set; }
    public string? LastSeen { get; set; }
    public PdksAttendanceStatus Status { get; set; }
    public PdksShiftType ShiftType { get; set; }
    /// <summary>
    /// Net work time in minutes, while FirstSeen and LastSeen are text already formatted.
    /// </summary>
    public int NetWorkMinutes { get; set; }
    public int PunchCount { get; set; }
    public string StatusText { get; set; } = "";
    /// <summary>
    /// Style names carried as text, like StatusCssClass and DeviceModeCss.
    /// </summary>
    public string CssClass { get; set; } = "";
    /// <summary>
    /// The day flags are repeated on each cell so a cell can be styled without its column.
    /// </summary>
    public bool IsSunday { get; set; }
    public bool IsSaturday { get; set; }
    public bool IsHoliday { get; set; }
}

public class PdksDayDetail
{
    public int PersonnelId { get; set; }
    public string EmployeeName { get; set; } = "";
    public string DateText { get; set; } = "";
    public string DayName { get; set; } = "";
    public string? Department { get; set; }
    public string ShiftText { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string StatusCssClass { get; set; } = "";
    public PdksEmployeeType EmployeeType { get; set; }
    public string? FirstSeenTime { get; set; }
    public string? LastSeenTime { get; set; }
    public string NetTimeText { get; set; } = "";
    /// <summary>
    /// Starts empty and holds one item per punch.
    /// </summary>
    public List<PdksPunchDetail> Punches { get; set; } = new();
}

public class PdksPunchDetail
{
    public string Time { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string VerifyMode { get; set; } = "";
    public string? DurationFromPrevious { get; set; }
    public string DeviceModeCss { get; set; } = "";
    public string? DateLabel { get; set; }
    public string? EventDateTime { get; set; }
}

public class SgkViolationDisplayItem
{
    /// <summary>
    /// Shows "-" when no name is set; Date stays null when unknown.
    /// </summary>
    public string EmployeeName { get; set; } = "-";
    public DateTime? Date { get; set; }
    public string ViolationType { get; set; } = "";
    public string Description { get; set; } = "";
    public string Severity { get; set; } = "";
}
