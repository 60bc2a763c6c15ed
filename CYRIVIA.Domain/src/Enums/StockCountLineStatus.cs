/*
 * Tracks one stock count line from ToCount through review and recounting to approval or rejection.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı satır durumu
/// </summary>
public enum StockCountLineStatus
{
    [Description("Sayılacak")]
    ToCount = 0,
    [Description("Sayıldı")]
    Counted = 1,
    [Description("Onay Bekliyor")]
    PendingReview = 2,
    [Description("Yeniden Say")]
    Recount = 3,
    [Description("Onaylandı")]
    ApprovedLine = 4,
    [Description("Yeniden Sayıldı")]
    Recounted = 5,
    [Description("Reddedildi")]
    Rejected = 6,
    /// <summary>
    /// Approved equals ApprovedLine (4) and has no Description attribute.
    /// </summary>
    Approved = ApprovedLine
}
