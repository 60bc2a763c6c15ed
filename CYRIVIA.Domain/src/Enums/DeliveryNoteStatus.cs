/*
 * Tracks a delivery note from Draft (0) through shipping and delivery, with Cancelled (4) and
 * Returned (5) numbered after Delivered.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// İrsaliye durumu
/// </summary>
public enum DeliveryNoteStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Onaylandı")]
    Confirmed = 1,
    [Description("Sevk Edildi")]
    Shipped = 2,
    [Description("Teslim Edildi")]
    Delivered = 3,
    [Description("İptal Edildi")]
    Cancelled = 4,
    [Description("İade Edildi")]
    Returned = 5
}
