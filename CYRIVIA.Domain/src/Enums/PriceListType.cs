using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Fiyat listesi tipi
/// </summary>
public enum PriceListType
{
    /// <summary>
    /// Values start at 2; there is no 0 or 1, so zero or one is not a valid list type.
    /// </summary>
    [Description("Satış")]
    Satis = 2,
    [Description("Alış")]
    Alis = 3
}
