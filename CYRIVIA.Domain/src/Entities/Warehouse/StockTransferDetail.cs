/*
 * One line of a stock transfer: the requested, shipped and received quantities of a product in a
 * unit, with optional lot data.
 */
using CYRIVIA.Domain.Entities.MDM;


namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Stok Transfer Detay Satırı</summary>
public class StockTransferDetail : BaseEntity
{
    public int StockTransferId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public int? InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int UnitId { get; set; }
    public decimal RequestedQuantity { get; set; }
    public decimal ShippedQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public string? Notes { get; set; }

    public virtual StockTransfer StockTransfer { get; set; } = null!;
    public virtual Product Product { get; set; } = null!;
    public virtual InventoryLot? InventoryLot { get; set; }
    public virtual Unit Unit { get; set; } = null!;


    /// <summary>
    /// Counts only against shipping: requested 10 and shipped 4 gives 6, over-shipping gives a
    /// negative value, and ReceivedQuantity plays no part.
    /// </summary>
    public decimal PendingQuantity => RequestedQuantity - ShippedQuantity;
}
