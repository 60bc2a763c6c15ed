/*
 * Lists five quality states with Turkish labels, then alias names that fold many spellings onto
 * Pending, Approved and Rejected.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Kalite durumu
/// </summary>
public enum QualityStatus
{
    [Description("Beklemede")]
    Pending = 0,
    [Description("İncelemede")]
    InInspection = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("Karantinada")]
    Quarantine = 4,

    /// <summary>Servislerdeki eş adlar.</summary>
    Onaylandi = Approved,
    /// <summary>
    /// Onaylandi, Aktif, Onayli, Passed and Good all equal Approved (2), so ToString on a stored 2
    /// may return any of them.
    /// </summary>
    Aktif = Approved,
    Onayli = Approved,
    Passed = Approved,
    Good = Approved,
    Red = Rejected,
    Condemned = Rejected,
    Bekliyor = Pending,
    NotTested = Pending
}
