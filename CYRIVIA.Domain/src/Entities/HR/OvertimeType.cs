/*
 * Overtime kinds numbered 1 to 4 with Turkish labels, plus two alias names that share existing
 * numbers.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Fazla mesai tipi
/// </summary>
public enum OvertimeType
{
    [Description("Normal Mesai")]
    Regular = 1,
    [Description("Hafta Sonu Mesaisi")]
    Weekend = 2,
    [Description("Tatil Mesaisi")]
    Holiday = 3,
    [Description("Gece Mesaisi")]
    Night = 4,
    /// <summary>
    /// Weekday shares 1 with Regular and Sunday shares 2 with Weekend, so either name parses to the
    /// same value and compares equal.
    /// </summary>
    Weekday = Regular,
    Sunday = Weekend,
}
