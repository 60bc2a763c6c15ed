/*
 * A plain data record for one accounting period; no member here validates dates or changes status,
 * so callers must keep these values consistent.
 */
namespace CYRIVIA.Domain.Entities.Accounting;

/// <summary>Muhasebe dönemi (yıl/ay); kapanan döneme fiş işlenmez.</summary>
public class AccountingPeriod : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public AccountingPeriodStatus Status { get; set; }
    public bool IsFiscalYearEnd { get; set; }
    /// <summary>
    /// Closing and locking are stamped separately, and either pair may stay null.
    /// </summary>
    public DateTime? ClosedDate { get; set; }
    public int? ClosedBy { get; set; }
    public DateTime? LockedDate { get; set; }
    public int? LockedBy { get; set; }
    public string? Notes { get; set; }
}
