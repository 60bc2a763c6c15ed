/*
 * Ranks brands into five segments numbered from 1, so the default value 0 matches no member.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Marka segmenti
/// </summary>
public enum BrandSegment
{
    [Description("Premium")]
    Premium = 1,
    [Description("Orta")]
    Mid = 2,
    [Description("Ekonomik")]
    Economic = 3,
    [Description("Özel")]
    Special = 4,
    [Description("Sezonluk")]
    Seasonal = 5
}
