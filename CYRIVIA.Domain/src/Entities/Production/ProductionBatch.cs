/*
 * Represents one batch of a production order. It tracks planned and produced quantities, expiry,
 * quality and status, and whether inventory was created for it, along with the resulting lot id.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>Üretim emrinin bir partisi; stoğa alındığında envanter lotuna bağlanır.</summary>
public class ProductionBatch : BaseEntity
{
    public string BatchNumber { get; set; } = string.Empty;
    public int ProductionOrderId { get; set; }
    public virtual ProductionOrder ProductionOrder { get; set; } = null!;
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public DateTime ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal PlannedQuantity { get; set; }
    /// <summary>
    /// Produced, good and scrap quantities are nullable and set independently. This class does not
    /// require good plus scrap to equal produced.
    /// </summary>
    public decimal? ProducedQuantity { get; set; }
    public decimal? GoodQuantity { get; set; }
    public decimal? ScrapQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    /// <summary>"IN_PROGRESS", "COMPLETED" ...</summary>
    public string Status { get; set; } = string.Empty;
    public string? QualityStatus { get; set; }
    public int? WarehouseLocationId { get; set; }
    /// <summary>
    /// IsInventoryCreated and InventoryLotId are set separately. The lot id has no navigation in
    /// this class.
    /// </summary>
    public bool IsInventoryCreated { get; set; }
    public int? InventoryLotId { get; set; }
    public string? Notes { get; set; }
}
