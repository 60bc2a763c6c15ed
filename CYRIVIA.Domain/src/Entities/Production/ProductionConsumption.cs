/*
 * Records a quantity of one component product consumed in a production batch, naming the consumed
 * lot by its number and stating the date and unit.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>Bir üretim partisinde bir lottan tüketilen hammadde/yarı mamul.</summary>
public class ProductionConsumption : BaseEntity
{
    /// <summary>
    /// Held alongside ProductionBatchId even though the batch also carries its order id. The two
    /// are not checked against each other here.
    /// </summary>
    public int ProductionOrderId { get; set; }
    public int ProductionBatchId { get; set; }
    public virtual ProductionBatch? ProductionBatch { get; set; }
    public int ComponentProductId { get; set; }
    public virtual Product? ComponentProduct { get; set; }
    /// <summary>
    /// The lot is named by text, not by an InventoryLot key.
    /// </summary>
    public string? ConsumedLotNumber { get; set; }
    public decimal ConsumedQuantity { get; set; }
    public int UnitId { get; set; }
    public DateTime ConsumedDate { get; set; }
    public string? Notes { get; set; }
}
