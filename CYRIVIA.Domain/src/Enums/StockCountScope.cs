/*
 * Adds an extension method that turns each specific stock count scope into a fixed product type
 * string through a switch expression.
 */
namespace CYRIVIA.Domain.Enums;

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
