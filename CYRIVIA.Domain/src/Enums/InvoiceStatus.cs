/*
 * Tracks a sales invoice from Draft to Paid or Cancelled, with alias names sharing existing
 * values.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Satış faturası durumu
/// </summary>
public enum InvoiceStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Onaylandı")]
    Approved = 1,
    [Description("Gönderildi")]
    Sent = 2,
    [Description("Kısmi Ödendi")]
    PartiallyPaid = 3,
    [Description("Ödendi")]
    Paid = 4,
    [Description("İptal Edildi")]
    Cancelled = 5,
    /// <summary>
    /// Closed equals Paid (4) and Iptal equals Cancelled (5); Reversed (6) is a distinct value with
    /// no Description.
    /// </summary>
    Closed = Paid,
    Reversed = 6,
    Iptal = Cancelled,
}
