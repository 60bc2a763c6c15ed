/*
 * Defines a payroll period header with its year and month, date range, payment date, status and
 * aggregate totals, and it owns its PayrollItems lines.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Bordro dönemi (ör. BRD-2026-03): tarih aralığı, durum ve dönem toplamları.
/// </summary>
public class PayrollPeriod : AuditableEntity
{
    public string PeriodCode { get; set; } = string.Empty;
    public string PeriodName { get; set; } = string.Empty;
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? PaymentDate { get; set; }
    public PayrollPeriodStatus Status { get; set; }
    /// <summary>
    /// EmployeeCount and the three totals are stored fields. They do not follow changes to
    /// PayrollItems unless recomputed and written back.
    /// </summary>
    public int EmployeeCount { get; set; }
    public decimal TotalGrossSalary { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal TotalNetSalary { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Initialized empty, so items can be added to a new period directly.
    /// </summary>
    public virtual ICollection<PayrollItem> PayrollItems { get; set; } = new List<PayrollItem>();
}
