/*
 * Classifies products into six kinds numbered from 1, with Turkish labels; the default value 0
 * matches no kind.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Ürün tipi
/// </summary>
public enum ProductType
{
    [Description("Hammadde")]
    RawMaterial = 1,
    [Description("Yarı Mamul")]
    SemiFinished = 2,
    [Description("Mamul")]
    FinishedGoods = 3,
    [Description("Ticari Mal")]
    Trading = 4,
    [Description("Ambalaj")]
    Packaging = 5,
    [Description("Sarf Malzeme")]
    Consumable = 6
}
