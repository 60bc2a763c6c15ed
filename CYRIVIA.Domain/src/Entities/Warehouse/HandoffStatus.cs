using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>
/// Handoff/Transfer durumu - ReadyForHandoff, InTransit, Received, InQualityCheck, Confirmed, Rejected, Cancelled
/// </summary>
public enum HandoffStatus
{
    /// <summary>
    /// Cancelled is 9, leaving a gap after Rejected at 5 so that later states can slot in without
    /// renumbering.
    /// </summary>
    [Description("Teslim için Hazır")]
    ReadyForHandoff = 0,
    
    [Description("Transfer Ediliyor")]
    InTransit = 1,
    
    [Description("Teslim Alındı")]
    Received = 2,
    
    [Description("Kalite Kontrolde")]
    InQualityCheck = 3,
    
    [Description("Onaylandı")]
    Confirmed = 4,
    
    [Description("Reddedildi")]
    Rejected = 5,
    
    [Description("İptal")]
    Cancelled = 9,

    /// <summary>Servislerdeki eş adlar: teslime hazır, giriş kontrolünde.</summary>
    Ready = ReadyForHandoff,
    IncomingControl = InQualityCheck
}
