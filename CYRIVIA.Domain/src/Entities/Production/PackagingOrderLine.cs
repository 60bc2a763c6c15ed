/*
 * Describes one target product produced by a packaging order. It records planned, actual and waste
 * counts as integers, along with the output lot, dates, destination warehouse and execution
 * details. Progress and weight figures are computed from those counts.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Ред от поръчка за рижене
/// Един ред = едно входно количество + идентификация на крайния продукт
/// + количество и разход (калкулиран/реален) + склад получател
/// </summary>
public class PackagingOrderLine : AuditableEntity
{
    // ========== Връзка към поръчка ==========

    public int PackagingOrderId { get; set; }
    public virtual PackagingOrder PackagingOrder { get; set; } = null!;

    public int LineNumber { get; set; }

    // ========== Краен продукт ==========

    public int TargetProductId { get; set; }
    public virtual Product TargetProduct { get; set; } = null!;

    public int PlannedQuantity { get; set; }
    public int ActualQuantity { get; set; }
    public int WasteQuantity { get; set; }

    public int UnitId { get; set; }
    public virtual Unit Unit { get; set; } = null!;

    [MaxLength(50)]
    public string? OutputLotNumber { get; set; }

    public DateTime? ExpiryDate { get; set; }
    public DateTime? ProductionDate { get; set; }

    public int? TargetWarehouseId { get; set; }
    public virtual MDM.Warehouse? TargetWarehouse { get; set; }

    public PackagingLineStatus Status { get; set; }

    public int? PackageDefinitionId { get; set; }

    // ========== Оприходяване ==========

    public bool IsInventoryProcessed { get; set; }

    // ========== Изпълнение ==========

    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }

    public int? PackedById { get; set; }
    public virtual Employee? PackedBy { get; set; }

    [MaxLength(500)]
    public string? Notes { get; set; }

    // ========== Изчислени полета ==========

    public decimal CompletionRate => PlannedQuantity > 0
        ? (decimal)ActualQuantity / PlannedQuantity * 100 : 0;

    /// <summary>
    /// Goes negative when more units are packed than planned, so 12 actual against 10 planned gives
    /// -2. The completion rate above casts to decimal before dividing, so 3 of 8 gives 37.5 rather
    /// than an integer 0.
    /// </summary>
    public int RemainingQuantity => PlannedQuantity - ActualQuantity;

    /// <summary>
    /// Uses the same per-unit formula that the order sums for its packed quantity, and a missing
    /// TargetProduct makes the weight 0.
    /// </summary>
    public decimal TotalNetWeight => ActualQuantity * (TargetProduct?.NetWeight ?? 0);
}
