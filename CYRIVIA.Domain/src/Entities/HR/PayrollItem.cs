/*
 * Holds one employee's pay line within a payroll period. Every amount is a stored decimal, so
 * gross, deductions and net stay exactly as written and are not recomputed by the entity.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Bir personelin bordro dönemi satırı: brüt, kesintiler (SGK, işsizlik, gelir ve damga vergisi) ve net ücret.
/// </summary>
public class PayrollItem : AuditableEntity
{
    public int PayrollPeriodId { get; set; }
    public virtual PayrollPeriod? PayrollPeriod { get; set; }
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public decimal BaseSalary { get; set; }
    public int WorkingDays { get; set; }
    public int AbsentDays { get; set; }
    public decimal OvertimeHours { get; set; }
    public decimal OvertimeAmount { get; set; }
    public decimal BonusAmount { get; set; }
    public decimal AllowanceAmount { get; set; }
    /// <summary>
    /// GrossSalary is not summed here from BaseSalary, OvertimeAmount, BonusAmount and
    /// AllowanceAmount.
    /// </summary>
    public decimal GrossSalary { get; set; }
    public decimal IncomeTax { get; set; }
    public decimal StampTax { get; set; }
    public decimal SocialSecurityEmployee { get; set; }
    public decimal SocialSecurityEmployer { get; set; }
    public decimal UnemploymentInsuranceEmployee { get; set; }
    public decimal UnemploymentInsuranceEmployer { get; set; }
    public decimal OtherDeductions { get; set; }
    /// <summary>
    /// No property computes TotalDeductions or NetSalary from the other fields. Changing one
    /// deduction therefore needs both totals rewritten alongside it to stay consistent.
    /// </summary>
    public decimal TotalDeductions { get; set; }
    public decimal NetSalary { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    /// <summary>
    /// IsPaid and PaymentDate are independent. PaymentDate is nullable for lines without a payment.
    /// </summary>
    public bool IsPaid { get; set; }
    public DateTime? PaymentDate { get; set; }
}
