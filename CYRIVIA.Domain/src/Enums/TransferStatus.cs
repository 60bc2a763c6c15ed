using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Transfer durumu
/// </summary>
public enum TransferStatus
{
    /// <summary>
    /// Requested, Preparing and Prepared were appended at 5 to 7, so numeric order does not follow
    /// the transfer flow.
    /// </summary>
    [Description("Taslak")]
    Draft = 0,
    [Description("Beklemede")]
    Pending = 1,
    [Description("Yolda")]
    InTransit = 2,
    [Description("Teslim Alındı")]
    Received = 3,
    [Description("İptal Edildi")]
    Cancelled = 4,
    [Description("Talep Edildi")]
    Requested = 5,
    [Description("Hazırlanıyor")]
    Preparing = 6,
    [Description("Hazır")]
    Prepared = 7,

    /// <summary>Servislerin kullandığı adlar: onaylanan transfer beklemede, sevk edilen yoldadır.</summary>
    Confirmed = Pending,
    Shipped = InTransit,
    Ready = Prepared
}
