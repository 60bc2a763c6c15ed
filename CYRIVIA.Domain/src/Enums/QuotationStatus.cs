/*
 * Tracks a sales quotation from Draft (0) to acceptance, rejection, expiry or cancellation.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Teklif durumu
/// </summary>
public enum QuotationStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Gönderildi")]
    Sent = 1,
    [Description("Kabul Edildi")]
    Accepted = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("Süresi Doldu")]
    Expired = 4,
    [Description("İptal Edildi")]
    Cancelled = 5,
    /// <summary>
    /// PendingApproval is 6, after Cancelled, so numeric order is not workflow order.
    /// </summary>
    [Description("Onay Bekliyor")]
    PendingApproval = 6
}
