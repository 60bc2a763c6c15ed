/*
 * Names the stock count kinds from Full (0) to Spot (3).
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı tipi
/// </summary>
public enum StockCountType
{
    [Description("Tam Sayım")]
    Full = 0,
    [Description("Dönerli Sayım")]
    Cycle = 1,
    [Description("ABC Sayım")]
    Abc = 2,
    [Description("Spot / Kısmi Sayım")]
    Spot = 3,
    /// <summary>
    /// Random equals Spot (3) and has no Description.
    /// </summary>
    Random = Spot,
}
