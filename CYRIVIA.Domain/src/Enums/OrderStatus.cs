using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Sipariş durumu
/// </summary>
public enum OrderStatus
{
    /// <summary>
    /// Cancelled is 5 and sits between the shipping and invoicing steps, so a higher number does
    /// not always mean further along.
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
    Cancelled = 5,
    [Description("Kısmi Sevk")]
    PartialShipped = 6,
    [Description("Faturalandı")]
    Invoiced = 7,
    [Description("Tamamlandı")]
    Completed = 8,

    /// <summary>Satın alma siparişinin mal kabul adları: onaylı, kısmi teslim, tamamı teslim alınmış (fatura bekliyor).</summary>
    CONFIRMED = Confirmed,
    PARTIAL = PartialShipped,
    FaturaBekliyor = Delivered
}
