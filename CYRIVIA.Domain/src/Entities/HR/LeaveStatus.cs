/*
 * Leave request states stored as numbers 0 to 4, each with a Turkish display label in its
 * Description attribute.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// İzin talebi durumu
/// </summary>
public enum LeaveStatus
{
    [Description("Beklemede")]
    Pending = 0,
    [Description("Onaylandı")]
    Approved = 1,
    [Description("Reddedildi")]
    Rejected = 2,
    [Description("İptal Edildi")]
    Cancelled = 3,
    [Description("İzinde")]
    InProgress = 4
}
