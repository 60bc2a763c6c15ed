/*
 * Kinds of payroll payment line, numbered 0 to 9 with Turkish labels. Salary is 0, so an unset
 * field reads as Salary, and Other is 9, the highest value.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Ödeme türü
/// </summary>
public enum PaymentType
{
    [Description("Maaş")]
    Salary = 0,
    [Description("Fazla Mesai")]
    Overtime = 1,
    [Description("Prim")]
    Bonus = 2,
    [Description("Harcırah")]
    Allowance = 3,
    [Description("Komisyon")]
    Commission = 4,
    [Description("Kesinti")]
    Deduction = 5,
    [Description("Vergi")]
    Tax = 6,
    [Description("Sigorta")]
    Insurance = 7,
    [Description("Avans")]
    Advance = 8,
    [Description("Diğer")]
    Other = 9
}
