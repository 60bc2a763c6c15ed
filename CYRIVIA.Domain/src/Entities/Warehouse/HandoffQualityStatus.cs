/*
 * Lists the quality states of a handoff or transfer, each with a Turkish label. Alias names reuse
 * existing values and carry no Description attribute.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>
/// Handoff/Transfer kalite durumu - Beklemede, Muayenede, Onaylandı, Reddedildi, Karantinada
/// </summary>
public enum HandoffQualityStatus
{
    [Description("Beklemede")]
    Pending = 0,
    
    [Description("Muayenede")]
    InInspection = 1,
    
    [Description("Onaylandı")]
    Approved = 2,
    
    [Description("Reddedildi")]
    Rejected = 3,
    
    [Description("Karantinada")]
    Quarantine = 4,
    [Description("Şartlı Kabul")]
    Conditional = 5,

    /// <summary>Servislerdeki eş adlar.</summary>
    Bekliyor = Pending,
    /// <summary>
    /// Kontrolde and InProgress both equal InInspection (1), so ToString on a stored 1 may return
    /// any of the three names.
    /// </summary>
    Kontrolde = InInspection,
    InProgress = InInspection,
    Onayli = Approved,
    Red = Rejected
}
