/*
 * Tracks a production order from Planned (0) through Released and InProgress to Completed or
 * Cancelled.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Üretim durumu
/// </summary>
public enum ProductionStatus
{
    [Description("Planlandı")]
    Planned = 0,
    [Description("Serbest Bırakıldı")]
    Released = 1,
    [Description("İşlemde")]
    InProgress = 2,
    [Description("Tamamlandı")]
    Completed = 3,
    [Description("İptal Edildi")]
    Cancelled = 4
}
