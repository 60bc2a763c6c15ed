using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// SKT durum tipi (FEFO için)
/// </summary>
public enum ExpiryStatus
{
    /// <summary>
    /// Values ascend as expiry nears, so a higher number means more urgent, up to Expired.
    /// </summary>
    [Description("Normal")]
    Normal = 0,
    [Description("Dikkat")]
    Warning = 1,
    [Description("Acil")]
    Urgent = 2,
    [Description("Kritik")]
    Critical = 3,
    [Description("Süresi Geçmiş")]
    Expired = 4
}
