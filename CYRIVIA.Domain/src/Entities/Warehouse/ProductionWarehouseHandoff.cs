/*
 * Tracks a lot made by a production batch or packaging order as it passes to a target warehouse,
 * through receipt, quality checks and confirmation or rejection. The produced and received
 * quantities sit side by side with the variance and its reason. IsInventoryCreated and
 * InventoryLotId record whether a stock lot was made from the handoff. The data annotations set
 * the required and length limits that validation and the database mapping can apply.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>
/// Üretimden depoya malzeme devir kaydı.
/// Üretim/Ambalaj tarafında main/packaging belgesi korunur; bu kayıt WMS/QC/inventory aktarımını takip eder.
/// </summary>
public class ProductionWarehouseHandoff : AuditableEntity
{
    [Required, MaxLength(30)]
    public string HandoffNumber { get; set; } = null!;

    /// <summary>
    /// SourceType names the kind of record SourceId points to; the separate nullable
    /// ProductionBatchId and PackagingOrderId back the navigation properties below.
    /// </summary>
    [Required, MaxLength(30)]
    public string SourceType { get; set; } = null!; // ProductionBatch, PackagingOrder

    public int SourceId { get; set; }
    public int? ProductionBatchId { get; set; }
    public int? PackagingOrderId { get; set; }
    public int ProductId { get; set; }

    [Required, MaxLength(50)]
    public string LotNumber { get; set; } = null!;

    public decimal ProducedQuantity { get; set; }
    public int UnitId { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public DateTime? ManufacturingDate { get; set; }

    public int TargetWarehouseId { get; set; }
    public int? TargetLocationId { get; set; }
    public int? SuggestedLocationId { get; set; }

    /// <summary>
    /// Null until the warehouse records what it received; ProducedQuantity holds the amount on the
    /// production side.
    /// </summary>
    public decimal? ReceivedQuantity { get; set; }
    public decimal? VarianceQuantity { get; set; }

    [MaxLength(500)]
    public string? VarianceReason { get; set; }

    public bool QcRequired { get; set; }
    public HandoffQualityStatus QualityStatus { get; set; }
    public int? InspectionOrderId { get; set; }
    /// <summary>
    /// New handoffs start in ReadyForHandoff. Each Received, Confirmed or Rejected pair records who
    /// moved it forward and when.
    /// </summary>
    public HandoffStatus Status { get; set; } = HandoffStatus.ReadyForHandoff;

    /// <summary>
    /// Each actor id here is paired with the date of the same step, and both default to null until
    /// set.
    /// </summary>
    public int? HandedOverBy { get; set; }
    public DateTime? HandedOverDate { get; set; }

    public int? ReceivedBy { get; set; }
    public DateTime? ReceivedDate { get; set; }
    public int? ConfirmedBy { get; set; }
    public DateTime? ConfirmedDate { get; set; }
    public int? RejectedBy { get; set; }
    public DateTime? RejectedDate { get; set; }

    [MaxLength(500)]
    public string? RejectionReason { get; set; }

    /// <summary>
    /// Whether stock has been created for this handoff; InventoryLotId points at the resulting lot.
    /// </summary>
    public bool IsInventoryCreated { get; set; }
    public int? InventoryLotId { get; set; }

    [MaxLength(1000)]
    public string? Notes { get; set; }

    public decimal? UnitCost { get; set; }

    public virtual ProductionBatch? ProductionBatch { get; set; }
    public virtual PackagingOrder? PackagingOrder { get; set; }

    public virtual MDM.Product Product { get; set; } = null!;
    public virtual Unit Unit { get; set; } = null!;
    public virtual MDM.Warehouse TargetWarehouse { get; set; } = null!;
    public virtual WarehouseLocation? TargetLocation { get; set; }
    public virtual WarehouseLocation? SuggestedLocation { get; set; }
    public virtual InventoryLot? InventoryLot { get; set; }
}
