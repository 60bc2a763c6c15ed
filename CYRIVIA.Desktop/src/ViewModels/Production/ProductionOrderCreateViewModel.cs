/*
 * Three immutable positional records carry production-order values; records compare by value.
 */
using System;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    public record ProductionOutputLine(
        int Id, int ProductId, string ProductCode, string ProductName,
        decimal PlannedQuantity, decimal ActualQuantity, string UnitName, string LotNumber);

    /// <summary>
    /// StartTime and EndTime are nullable, so a batch can hold neither time.
    /// </summary>
    public record ProductionBatchItem(
        int Id, string BatchNumber, DateTime? StartTime, DateTime? EndTime,
        decimal Quantity, string StatusText, string QualityStatus);

    /// <summary>
    /// Duration, temperature and humidity are strings, not numbers.
    /// </summary>
    public record OrderControlPointItem(
        int StepOrder, string StepName, string StepType,
        string DurationText, string TempText, string HumidityText,
        bool IsCriticalControlPoint, string CCPDescription, string Instructions);
}
