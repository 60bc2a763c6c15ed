/*
 * Status and kind codes for e-delivery notes, both numbered from 1 with Turkish labels, so the
 * zero default of either type is no named member.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// E-İrsaliye Durumu
/// </summary>
public enum EDeliveryNoteStatus
{
    [Description("Taslak")]
    Draft = 1,
    [Description("Beklemede")]
    Pending = 2,
    [Description("Gönderildi")]
    Sent = 3,
    [Description("Alındı")]
    Received = 4,
    [Description("İptal")]
    Cancelled = 5,
    /// <summary>
    /// Error is a separate number, 6, from Cancelled, 5, so a failed send stays distinguishable
    /// from a cancelled note.
    /// </summary>
    [Description("Gönderilemedi")]
    Error = 6
}

/// <summary>
/// E-İrsaliye Tipi
/// </summary>
public enum EDeliveryNoteType
{
    [Description("Giden")]
    Outgoing = 1,
    [Description("Gelen")]
    Incoming = 2,
    [Description("İade")]
    Return = 3,
    [Description("Transfer")]
    Transfer = 4,
    /// <summary>
    /// SatisIrsaliyesi has its own number, 5, and is not an alias of Outgoing.
    /// </summary>
    [Description("Satış İrsaliyesi")]
    SatisIrsaliyesi = 5
}
