namespace CYRIVIA.Domain.Enums;

public enum StockCountScope
{
    /// <summary>
    /// Values are numbered explicitly, so keep them stable.
    /// </summary>
    All = 0,
    RawMaterial = 1,
    SemiFinished = 2,
    FinishedGoods = 3,
    Trading = 4
}

public static class StockCountScopeExtensions
{
    /// <summary>
    /// All and undefined values give null.
    /// </summary>
    public static string? ToProductType(this StockCountScope scope) => scope switch
    {
        StockCountScope.RawMaterial => "Hammadde",
        StockCountScope.SemiFinished => "YariMamul",
        StockCountScope.FinishedGoods => "Mamul",
        StockCountScope.Trading => "Ticari",
        _ => null
    };
}
