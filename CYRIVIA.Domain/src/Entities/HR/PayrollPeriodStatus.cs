/*
 * Payroll period states numbered 0 to 5, running Draft, Calculating, Calculated, Approved and
 * Paid, with Cancelled last. Each number is explicit, so reordering the members keeps stored
 * numbers.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Bordro dönemi durumu
/// </summary>
public enum PayrollPeriodStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Hesaplanıyor")]
    Calculating = 1,
    [Description("Hesaplandı")]
    Calculated = 2,
    [Description("Onaylandı")]
    Approved = 3,
    [Description("Ödendi")]
    Paid = 4,
    [Description("İptal Edildi")]
    Cancelled = 5
}
