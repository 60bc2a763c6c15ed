/*
 * Models an order that converts a quantity of one source product into one or more target products,
 * which are held in Lines. Alongside them it carries planned and actual dates, execution
 * resources, status, links to production records and cost fields. The packed quantity, waste and
 * waste percentage are recomputed on every read from the current Lines and ActualSourceQuantity,
 * so they follow any edit to those lines without being stored on the order.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Рижене/Развиване поръчка - преобразуване на едни номенклатури в други
/// Този документ не повлиява изразходването на суровини за производство, данъчно е неутрален
/// При производство на Краен продукт влиза в Себестойност на Краен продукт и се начислява
/// допълнително към себестойността на продукта
/// </summary>
public class PackagingOrder : AuditableEntity
{
    // ========== Идентификация ==========

    [Required]
    [MaxLength(30)]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the local time at the moment the object is created, so an order built in code
    /// gets its creation time unless this is set explicitly.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public DateTime? PlannedStartDate { get; set; }
    public DateTime? PlannedEndDate { get; set; }
    public DateTime? ActualStartTime { get; set; }
    public DateTime? ActualEndTime { get; set; }

    // ========== Суровина (входен продукт) ==========

    public int SourceProductId { get; set; }
    public virtual Product SourceProduct { get; set; } = null!;

    public decimal PlannedSourceQuantity { get; set; }
    public decimal ActualSourceQuantity { get; set; }
    public int SourceUnitId { get; set; }
    public virtual Unit SourceUnit { get; set; } = null!;

    [MaxLength(50)]
    public string? SourceLotNumber { get; set; }

    public int? SourceWarehouseId { get; set; }
    public virtual MDM.Warehouse? SourceWarehouse { get; set; }

    // ========== Изпълнение ==========

    public int? WorkCenterId { get; set; }
    public virtual WorkCenter? WorkCenter { get; set; }

    public int? ProductionLineId { get; set; }
    public virtual ProductionLine? ProductionLine { get; set; }

    public int? OperatorId { get; set; }
    public virtual Employee? Operator { get; set; }

    public int? ShiftId { get; set; }
    public virtual ShiftDefinition? Shift { get; set; }

    // ========== Статус и приоритет ==========

    public PackagingOrderStatus Status { get; set; }
    public int Priority { get; set; } = 5;

    // ========== Връзка с производствен документ ==========

    public int? ProductionOrderId { get; set; }
    public virtual ProductionOrder? ProductionOrder { get; set; }

    public int? ProductionPlanId { get; set; }

    // ========== Себестойност ==========

    public int? BOMId { get; set; }
    public virtual BillOfMaterials? BOM { get; set; }

    public decimal? MaterialCost { get; set; }
    public decimal? LaborCost { get; set; }
    public decimal? OverheadCost { get; set; }

    public bool IsConversionAccounted { get; set; }
    public decimal? PackagingCost { get; set; }
    public decimal? TotalCost { get; set; }

    // ========== Забележки ==========

    [MaxLength(1000)]
    public string? Notes { get; set; }

    // Миграция
    public int? LegacyPackagingId { get; set; }

    // ========== Navigation ==========

    public virtual ICollection<PackagingOrderLine> Lines { get; set; } = new List<PackagingOrderLine>();

    // ========== Изчислени полета ==========

    public decimal TotalPackedQuantity => Lines.Sum(l =>
        l.ActualQuantity * (l.TargetProduct?.NetWeight ?? 0));

    /// <summary>
    /// Subtracts the weight-based packed total from the actual source quantity. For example, lines
    /// of 10 and 20 units with a net weight of 0.5 give 15, so a source of 16 leaves 1 as waste. A
    /// line without a loaded TargetProduct counts as zero weight, and packing more than the source
    /// yields a negative value.
    /// </summary>
    public decimal WasteQuantity => ActualSourceQuantity - TotalPackedQuantity;
    /// <summary>
    /// Returns 0 when no source quantity was recorded, which avoids dividing by zero; otherwise a
    /// waste of 1 from 16 gives 6.25.
    /// </summary>
    public decimal WastePercentage => ActualSourceQuantity > 0
        ? WasteQuantity / ActualSourceQuantity * 100 : 0;
}
