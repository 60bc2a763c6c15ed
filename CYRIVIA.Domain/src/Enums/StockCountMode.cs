using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı modu
/// </summary>
public enum StockCountMode
{
    /// <summary>
    /// Blind is 0, so counts default to counting without the expected quantities shown.
    /// </summary>
    [Description("Kör Sayım")]
    Blind = 0,
    [Description("Bilgili Sayım")]
    Informed = 1
}
