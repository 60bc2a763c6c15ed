using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Üretim hattı durumu
/// </summary>
public enum ProductionLineStatus
{
    /// <summary>
    /// Idle is 0, so a newly created line defaults to available. Breakdown is separate from a
    /// planned stop.
    /// </summary>
    [Description("Boşta")]
    Idle = 0,          // Available
    [Description("Çalışıyor")]
    Running = 1,       // Active
    [Description("Bakımda")]
    Maintenance = 2,   // Planned maintenance
    [Description("Durduruldu")]
    Stopped = 3,       // Manually stopped
    [Description("Arızalı")]
    Breakdown = 4      // Has breakdown
}
