/*
 * Grades credit standing from Normal (0) to Overdue (4), with Turkish labels held in Description
 * attributes.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Kredi durumu
/// </summary>
public enum CreditStatus
{
    [Description("Normal")]
    Normal = 0,
    [Description("Uyarı")]
    Warning = 1,
    [Description("Limit Aşıldı")]
    OverLimit = 2,
    [Description("Bloke")]
    Blocked = 3,
    [Description("Vadesi Geçmiş")]
    Overdue = 4
}
