/*
 * Tracks one dispatch line from Pending through loading to delivery, return or cancellation.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Sevk kalemi durumu
/// </summary>
public enum DispatchItemStatus
{
    [Description("Bekliyor")]
    Pending = 0,
    [Description("Hazırlanıyor")]
    Preparing = 1,
    [Description("Hazırlandı")]
    Prepared = 2,
    [Description("Yüklendi")]
    Loaded = 3,
    [Description("Teslim Edildi")]
    Delivered = 4,
    [Description("İade/Red")]
    Returned = 5,
    /// <summary>
    /// Cancelled is 9 and leaves 6 to 8 unused, so the values are not contiguous.
    /// </summary>
    [Description("İptal")]
    Cancelled = 9
}
