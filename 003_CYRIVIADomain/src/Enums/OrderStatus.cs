using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Sipariş durumu
/// </summary>
public enum OrderStatus
{
    /// <summary>
    /// Cancelled is 5 and comes last, so a higher number does not always mean further along.
    /// </summary>
    [Description("Taslak")]
    Draft = 0,
    [Description("Onaylandı")]
    Confirmed = 1,
    [Description("İşlemde")]
    InProgress = 2,
    [Description("Sevk Edildi")]
    Shipped = 3,
    [Description("Teslim Edildi")]
    Delivered = 4,
    [Description("İptal Edildi")]
    Cancelled = 5
}
