/*
 * Tracks a lot from PendingQC (0) through Available to Quarantine, Blocked, Expired or Depleted.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Lot durumu
/// </summary>
public enum LotStatus
{
    [Description("Kalite Kontrolde")]
    PendingQC = 0,
    [Description("Kullanılabilir")]
    Available = 1,
    [Description("Karantinada")]
    Quarantine = 2,
    [Description("Bloke")]
    Blocked = 3,
    [Description("Süresi Dolmuş")]
    Expired = 4,
    [Description("Tükenmiş")]
    Depleted = 5
}
