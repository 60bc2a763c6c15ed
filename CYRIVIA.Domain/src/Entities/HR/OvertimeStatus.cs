/*
 * Overtime approval states numbered from 1, so default(OvertimeStatus), which is 0, matches no
 * named member.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Fazla mesai durumu
/// </summary>
public enum OvertimeStatus
{
    [Description("Beklemede")]
    Pending = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("İptal Edildi")]
    Cancelled = 4
}
