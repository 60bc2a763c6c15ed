/*
 * Holds a single process-wide, settable lot selection strategy for consumption.
 */
namespace CYRIVIA.Domain.Enums;

public static class LotStrategySettings
{
    public static LotSelectionStrategy ConsumptionStrategy { get; set; }
}
