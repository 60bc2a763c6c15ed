/*
 * Names five production order kinds numbered from 1, so the default 0 matches none.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Üretim emri tipi
/// </summary>
public enum ProductionOrderType
{
    [Description("Standart")]
    Standard = 1,
    [Description("Yeniden İşleme")]
    Rework = 2,
    [Description("Numune")]
    Sample = 3,
    [Description("Deneme")]
    Trial = 4,
    [Description("Bakım Testi")]
    MaintenanceTest = 5
}
