/*
 * Data-transfer shapes for packaging and production work: input for a manual packaging order and
 * an OEE record, rows for consumed material and lot availability, and result objects returned when
 * a packaging or production run completes or a plan is released. The classes hold no behaviour
 * beyond get-only properties that recompute values from the settable ones on every read, such as
 * shortages, availability flags, time and cost totals and a summary sentence. Collection
 * properties start as empty lists, so they can be added to or counted without a null check unless
 * null is assigned.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Application.Interfaces.Production;

public class CreatePackagingOrderManualDto
{
    public int SourceProductId { get; set; }
    public decimal SourceQuantity { get; set; }
    public int SourceUnitId { get; set; }
    public string? SourceLotNumber { get; set; }
    public int? SourceWarehouseId { get; set; }

    public int? ProductionOrderId { get; set; }
    public int? ProductionPlanId { get; set; }
    public DateTime? OrderDate { get; set; }
    public DateTime? PlannedStartDate { get; set; }
    public DateTime? PlannedEndDate { get; set; }

    public int? ShiftId { get; set; }
    public int? WorkCenterId { get; set; }
    public int? ProductionLineId { get; set; }
    public int? OperatorEmployeeId { get; set; }

    /// <summary>
    /// Priority and Status fall back to 5 and 1 when an object initializer or binder leaves them
    /// unset; any assigned value replaces these defaults.
    /// </summary>
    public int Priority { get; set; } = 5;
    public int Status { get; set; } = 1;
    public string? Notes { get; set; }
}

public class PackagingConsumptionDto
{
    public int PackagingOrderId { get; set; }
    public int SourceProductId { get; set; }
    public string? SourceProductCode { get; set; }
    public string? SourceProductName { get; set; }
    public string? ConsumedLotNumber { get; set; }
    public decimal ConsumedQuantity { get; set; }
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
    public DateTime ConsumedDate { get; set; }
    public decimal? UnitCost { get; set; }
    /// <summary>
    /// TotalCost is a plain settable value, not computed from UnitCost and ConsumedQuantity, so it
    /// can hold a number while UnitCost is null.
    /// </summary>
    public decimal TotalCost { get; set; }
}

public class SourceMaterialAvailabilityDto
{
    public int SourceProductId { get; set; }
    public string? SourceProductCode { get; set; }
    public string? SourceProductName { get; set; }
    public decimal RequiredQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    /// <summary>
    /// Clamped at zero: required 10 and available 4 give 6, while available 12 gives 0 rather than
    /// -2. IsAvailable counts an exact match as available, so 10 against 10 is true with a shortage
    /// of 0.
    /// </summary>
    public decimal ShortageQuantity => RequiredQuantity > AvailableQuantity
        ? RequiredQuantity - AvailableQuantity : 0;
    public bool IsAvailable => AvailableQuantity >= RequiredQuantity;
    public string? UnitCode { get; set; }
    public List<LotAvailabilityDto> AvailableLots { get; set; } = new();
}

public class LotAvailabilityDto
{
    public int LotId { get; set; }
    public string? LotNumber { get; set; }
    public decimal AvailableQuantity { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public string? QualityStatus { get; set; }
}

public class PackagingCompletionResultDto
{
    public int PackagingOrderId { get; set; }
    public string? OrderNumber { get; set; }
    public int SourceWarehouseId { get; set; }
    public int TargetWarehouseId { get; set; }
    /// <summary>Emrin bağlı olduğu üretim emri (varsa) ve çıktının ikinci birimle taşınıp taşınmadığı.</summary>
    public int? ProductionOrderId { get; set; }
    public string? ProductionOrderNumber { get; set; }
    public bool MoveAsSecondQuantity { get; set; }
    public decimal ConsumedSourceQuantity { get; set; }
    public string? SourceUnitCode { get; set; }
    public decimal ConsumedSourceCost { get; set; }
    public decimal WasteQuantity { get; set; }
    /// <summary>
    /// HandoffCount below is set on its own and is not derived from this list, so the two agree
    /// only if the code filling the result sets both.
    /// </summary>
    public List<string> HandoffNumbers { get; set; } = new();
    public List<PackagingOutputLotDto> OutputLots { get; set; } = new();
    public List<PackagingConsumptionDto> Consumptions { get; set; } = new();
    public int HandoffCount { get; set; }
    public int PackagingConsumedMovementCount { get; set; }
    public decimal LaborCost { get; set; }
    public decimal OverheadCost { get; set; }
    public decimal PackagingCost { get; set; }
    public int CreatedLotCount { get; set; }
    public List<string> PackagingWarnings { get; set; } = new();
    /// <summary>
    /// Success defaults to false and Message to an empty string, so a result that is never
    /// explicitly marked reads as unsuccessful.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class PackagingOutputLotDto
{
    public int LineId { get; set; }
    public int LotId { get; set; }
    public string? LotNumber { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public decimal Quantity { get; set; }
    public string? UnitCode { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? HandoffNumber { get; set; }
    public decimal? UnitCost { get; set; }
}

/// <summary>Release işleminin sonucu (plan + sipariş emirleri).</summary>
public class PlanReleaseResultDto
{
    public int UretimEmriSayisi { get; set; }
    public int PaketlemeEmriSayisi { get; set; }
    public int AtlananSayisi { get; set; }
    public List<string> Hatalar { get; set; } = new();

    /// <summary>
    /// Built on each read from the counts: 3 production, 2 packaging, 1 skipped and no errors give
    /// "3 üretim + 2 paketleme emri oluşturuldu, 1 kalem atlandı (emri zaten var)." The skipped and
    /// error parts appear only when their count is above zero, and the final period is always
    /// appended.
    /// </summary>
    public string Ozet =>
        $"{UretimEmriSayisi} üretim + {PaketlemeEmriSayisi} paketleme emri oluşturuldu" +
        (AtlananSayisi > 0 ? $", {AtlananSayisi} kalem atlandı (emri zaten var)" : "") +
        (Hatalar.Count > 0 ? $", {Hatalar.Count} HATA" : "") + ".";
}

public class MaterialRequirementDto
{
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public decimal RequiredQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    /// <summary>
    /// This difference is not clamped, unlike the availability DTOs: required 4 and available 10
    /// give -6, so a surplus shows as a negative shortage while IsAvailable is true.
    /// </summary>
    public decimal ShortageQuantity => RequiredQuantity - AvailableQuantity;
    public bool IsAvailable => AvailableQuantity >= RequiredQuantity;
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
}

public class ProductionConsumptionDto
{
    public int Id { get; set; }
    public int ProductionOrderId { get; set; }
    public int ProductionBatchId { get; set; }
    public int ComponentProductId { get; set; }
    public string? ComponentProductCode { get; set; }
    public string? ComponentProductName { get; set; }
    public string? ConsumedLotNumber { get; set; }
    public decimal ConsumedQuantity { get; set; }
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
    public DateTime ConsumedDate { get; set; }
    public string? Notes { get; set; }
}

public class MaterialAvailabilityDto
{
    public int ComponentProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public decimal RequiredQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    /// <summary>
    /// Same zero clamping as in SourceMaterialAvailabilityDto, so this never goes below zero.
    /// </summary>
    public decimal ShortageQuantity => RequiredQuantity > AvailableQuantity
        ? RequiredQuantity - AvailableQuantity : 0;
    public bool IsAvailable => AvailableQuantity >= RequiredQuantity;
    public string? UnitCode { get; set; }
    public DateTime? EarliestExpiryDate { get; set; }
}

public class ProductionCompletionResultDto
{
    public int BatchId { get; set; }
    public string? BatchNumber { get; set; }
    public int CreatedLotId { get; set; }
    public string? CreatedLotNumber { get; set; }
    public decimal ProducedQuantity { get; set; }
    /// <summary>
    /// ConsumptionCount is set independently of Consumptions.Count and is not kept in step with it
    /// automatically.
    /// </summary>
    public int ConsumptionCount { get; set; }
    public List<ProductionConsumptionDto> Consumptions { get; set; } = new();
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class RoutingTimeEstimateDto
{
    public int RoutingId { get; set; }
    public string? RoutingCode { get; set; }
    public decimal Quantity { get; set; }
    public decimal TotalSetupTime { get; set; }
    public decimal TotalRunTime { get; set; }
    public decimal TotalWaitTime { get; set; }
    public decimal TotalMoveTime { get; set; }
    public decimal TotalQueueTime { get; set; }
    /// <summary>
    /// Recomputed on every read from the five stored phase totals: setup 30, run 120, wait 10, move
    /// 5 and queue 15 give 180. LeadTimeDays is a separate settable value and is not derived from
    /// this sum.
    /// </summary>
    public decimal TotalCycleTime => TotalSetupTime + TotalRunTime + TotalWaitTime + TotalMoveTime + TotalQueueTime;
    public decimal LeadTimeDays { get; set; }
    public decimal TotalLaborCost { get; set; }
    public decimal TotalMachineCost { get; set; }
    public decimal TotalOverheadCost { get; set; }
    /// <summary>
    /// Sums labor, machine and overhead on each read, e.g. 200 + 150 + 50 = 400; the routing-level
    /// totals are stored values and are not summed from Operations.
    /// </summary>
    public decimal TotalCost => TotalLaborCost + TotalMachineCost + TotalOverheadCost;
    public List<OperationTimeEstimateDto> Operations { get; set; } = new();
}

public class OperationTimeEstimateDto
{
    public int OperationId { get; set; }
    public int Sequence { get; set; }
    public string? OperationCode { get; set; }
    public string? OperationName { get; set; }
    public string? WorkCenterCode { get; set; }
    public decimal SetupTime { get; set; }
    public decimal RunTime { get; set; }
    public decimal WaitTime { get; set; }
    public decimal MoveTime { get; set; }
    public decimal QueueTime { get; set; }
    /// <summary>
    /// Per-operation time and cost totals use the same sums as the routing level, computed only
    /// from this operation's own fields.
    /// </summary>
    public decimal TotalTime => SetupTime + RunTime + WaitTime + MoveTime + QueueTime;
    public decimal LaborCost { get; set; }
    public decimal MachineCost { get; set; }
    public decimal OverheadCost { get; set; }
    public decimal TotalCost => LaborCost + MachineCost + OverheadCost;
}

/// <summary>
/// Raw OEE inputs only, all whole numbers; no rate or ratio is derived here, and nothing ties
/// GoodCount plus DefectCount to ActualProducedCount.
/// </summary>
public class CreateOEERecordDto
{
    public int ProductionLineId { get; set; }
    public DateTime RecordDate { get; set; }
    public int? ShiftId { get; set; }
    public int PlannedProductionTime { get; set; }
    public int DowntimeMinutes { get; set; }
    public int TheoreticalOutput { get; set; }
    public int ActualProducedCount { get; set; }
    public int GoodCount { get; set; }
    public int DefectCount { get; set; }
    public string? Notes { get; set; }
}
