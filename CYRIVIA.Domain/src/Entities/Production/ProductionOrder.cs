/*
 * Models a production order and its lines. The header names the product, bill of materials,
 * planned and actual quantities and dates, line, routing, group and shift placement, and progress
 * flags. It owns Lines for planned consumption and output, and Batches for the batches produced.
 * Each ProductionOrderLine points back through ProductionOrderId and records planned, actual and
 * scrap quantity, lot, dates, and whether its stock movement was posted.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Üretim emri: bir reçeteye (BOM) göre PlannedQuantity kadar ürün; sarfiyat ve çıktı satırları
/// (Lines) ile partileri (Batches) taşır.
/// </summary>
public class ProductionOrder : AuditableEntity
{
    public string OrderNumber { get; set; } = string.Empty;
    /// <summary>"Production", "Packaging" ...</summary>
    public string OrderType { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    /// <summary>
    /// Required, and BOM is declared non-null with null!, so the navigation holds the bill of
    /// materials only after it is loaded.
    /// </summary>
    public int BOMId { get; set; }
    public virtual BillOfMaterials BOM { get; set; } = null!;
    public decimal PlannedQuantity { get; set; }
    /// <summary>
    /// Nullable, so an order with no reported output keeps it empty rather than zero.
    /// </summary>
    public decimal? ActualQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public int? ProductionLineId { get; set; }
    public virtual ProductionLine ProductionLine { get; set; } = null!;
    public int? RoutingId { get; set; }
    public virtual Routing? Routing { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public DateTime PlannedEndDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }
    public ProductionStatus Status { get; set; }
    public int Priority { get; set; }
    public string? CustomerOrderNumber { get; set; }
    public string? Notes { get; set; }
    /// <summary>Üretimin yapıldığı grup, vardiya ve sorumlu personel.</summary>
    public int? ProductionGroupId { get; set; }
    public virtual ProductionGroup? ProductionGroup { get; set; }
    /// <summary>
    /// ShiftId and AssignedEmployeeId have no navigation properties here.
    /// </summary>
    public int? ShiftId { get; set; }
    public int? AssignedEmployeeId { get; set; }
    public string? LotNumber { get; set; }
    /// <summary>
    /// IsPlanned, IsProductionComplete and IsPackagingComplete are independent flags. This class
    /// does not order or check them against Status.
    /// </summary>
    public bool IsPlanned { get; set; }
    public bool IsProductionComplete { get; set; }
    public bool IsPackagingComplete { get; set; }
    /// <summary>
    /// Not stored. It is false after loading unless code sets it.
    /// </summary>
    [NotMapped]
    public bool HasRejectionSpec { get; set; }

    /// <summary>
    /// Both collections start empty, so lines and batches can be added to a new order directly.
    /// </summary>
    public virtual ICollection<ProductionOrderLine> Lines { get; set; } = new List<ProductionOrderLine>();
    public virtual ICollection<ProductionBatch> Batches { get; set; } = new List<ProductionBatch>();
}

/// <summary>Üretim emrinin sarfiyat (hammadde, ambalaj) ya da çıktı (mamul, yarı mamul, fire) satırı.</summary>
public class ProductionOrderLine : BaseEntity
{
    public int ProductionOrderId { get; set; }
    public virtual ProductionOrder? ProductionOrder { get; set; }
    public int LineNumber { get; set; }
    /// <summary>
    /// Tells consumption rows apart from output rows. Actual and scrap quantities are nullable, so
    /// unrecorded values stay null.
    /// </summary>
    public ProductionLineType LineType { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    /// <summary>
    /// Nullable, so a line can exist without pointing to a BOM detail.
    /// </summary>
    public int? BOMDetailId { get; set; }
    public decimal PlannedQuantity { get; set; }
    public decimal? ActualQuantity { get; set; }
    public decimal? ScrapQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public int? SourceWarehouseId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Notes { get; set; }
    /// <summary>Satırın stok hareketi işlendi mi?</summary>
    public bool IsInventoryProcessed { get; set; }
}
