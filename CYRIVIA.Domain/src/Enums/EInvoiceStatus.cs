/*
 * Tracks an e-invoice from Preparing (0) through sending to acceptance, rejection, cancellation or
 * an Error (5) result.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// e-Fatura durumu
/// </summary>
public enum EInvoiceStatus
{
    [Description("Hazırlanıyor")]
    Preparing = 0,
    [Description("Gönderildi")]
    Sent = 1,
    [Description("Kabul Edildi")]
    Accepted = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("İptal Edildi")]
    Cancelled = 4,
    [Description("Hata")]
    Error = 5
}
