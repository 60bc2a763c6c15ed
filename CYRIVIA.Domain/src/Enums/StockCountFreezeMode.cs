using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı dondurma modu
/// </summary>
public enum StockCountFreezeMode
{
    /// <summary>
    /// None is 0, so an unset value means stock movements stay open during a count.
    /// </summary>
    [Description("Dondurma Yok")]
    None = 0,
    [Description("Hareket Bloğu")]
    MovementBlock = 1,
    [Description("Defter Dondur")]
    BookFreeze = 2
}
