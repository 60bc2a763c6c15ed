/*
 * Limits a stock count to all goods or one product group; the labels carry the account numbers 150
 * to 153.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı kapsamı
/// </summary>
public enum StockCountScope
{
    [Description("Tümü")]
    All = 0,
    [Description("150 Hammaddeler")]
    RawMaterial = 1,
    [Description("151 Yarı Mamuller")]
    SemiFinished = 2,
    [Description("152 Mamuller")]
    FinishedGoods = 3,
    [Description("153 Ticari Mallar")]
    Trading = 4,
    /// <summary>
    /// Genel equals All (0), the default value.
    /// </summary>
    Genel = All,
}
