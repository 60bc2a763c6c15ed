/*
 * Names four shift kinds numbered from 1; the default 0 matches no shift.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Vardiya tipi
/// </summary>
public enum ShiftType
{
    [Description("Sabah")]
    Morning = 1,
    [Description("Öğle")]
    Afternoon = 2,
    [Description("Gece")]
    Night = 3,
    [Description("Gündüz")]
    Day = 4
}
