/*
 * Holds one employee's attendance figures for a Year and Month pair as stored numbers, with
 * CalculatedAt marking when they were filled in.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Personelin bir aylık devam özeti (gün sayıları, saat/dakika toplamları, devam oranı).
/// </summary>
public class MonthlyAttendanceSummary : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    /// <summary>
    /// Year and Month, together with EmployeeId, identify the period. This class does not prevent
    /// two rows for the same period.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public int WorkingDays { get; set; }
    public int PresentDays { get; set; }
    public int AbsentDays { get; set; }
    public int LateDays { get; set; }
    public int EarlyLeaveDays { get; set; }
    public int HalfDays { get; set; }
    public int LeaveDays { get; set; }
    public int HolidayDays { get; set; }
    public int WeekendDays { get; set; }
    public decimal TotalWorkHours { get; set; }
    public decimal TotalOvertimeHours { get; set; }
    public int TotalLateMinutes { get; set; }
    public int TotalEarlyLeaveMinutes { get; set; }
    /// <summary>
    /// Stored as given. This class does not derive it from PresentDays or WorkingDays.
    /// </summary>
    public decimal AttendanceRate { get; set; }
    public DateTime? CalculatedAt { get; set; }
}
