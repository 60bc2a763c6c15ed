/*
 * Tracks a whole dispatch list through preparing, loading, shipping and delivery. Cancelled is 9,
 * so it sorts after StockCorrectionPending (8) even though it is not a later step.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Sevk listesi ana durumu
/// </summary>
public enum DispatchListStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Onaylandı")]
    Confirmed = 1,
    [Description("Hazırlanıyor")]
    Preparing = 2,
    [Description("Hazırlama Tamamlandı")]
    PrepareComplete = 3,
    [Description("Yükleniyor")]
    Loading = 4,
    [Description("Yola Çıktı")]
    Shipped = 5,
    [Description("Teslim Edildi")]
    Delivered = 6,
    [Description("Kısmi Teslim")]
    PartialDelivery = 7,
    [Description("Stok Düzeltme Bekliyor")]
    StockCorrectionPending = 8,
    [Description("İptal")]
    Cancelled = 9
}
