/*
 * Names six measurement kinds for units, numbered from 1, so the default 0 matches none.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Ölçü birimi tipi
/// </summary>
public enum UnitType
{
    [Description("Ağırlık")]
    Weight = 1,
    [Description("Hacim")]
    Volume = 2,
    [Description("Adet")]
    Quantity = 3,
    [Description("Uzunluk")]
    Length = 4,
    [Description("Paket")]
    Package = 5,
    [Description("Alan")]
    Area = 6
}
