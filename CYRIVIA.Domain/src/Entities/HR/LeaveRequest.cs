/*
 * Stores one leave request of an employee over a StartDate to EndDate range, with a day count, a
 * status and an optional reason.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>İzin talebi.</summary>
public class LeaveRequest : AuditableEntity
{
    public string RequestNumber { get; set; } = "";
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Days is decimal and stored rather than derived from the dates, so it can hold values such as
    /// 0.5.
    /// </summary>
    public decimal Days { get; set; }
    public LeaveStatus Status { get; set; }
    public string? Reason { get; set; }
}
