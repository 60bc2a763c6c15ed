/*
 * Records one overtime entry of an employee on a date, with start and end times, hours, type,
 * approval status, pay multiplier and an optional link to an attendance record.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Fazla mesai kaydı.</summary>
public class Overtime : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    /// <summary>
    /// Stored separately from StartTime and EndTime and not recomputed from them here.
    /// </summary>
    public decimal Hours { get; set; }
    public OvertimeType Type { get; set; }
    public OvertimeStatus Status { get; set; }
    /// <summary>Ücret çarpanı (hafta içi 1,5; tatil 2).</summary>
    public decimal Multiplier { get; set; } = 1.5m;
    public int? AttendanceRecordId { get; set; }
    public string? Reason { get; set; }
    public DateTime RequestedAt { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? Notes { get; set; }
}
