/*
 * One line of a shipment: a product quantity in a unit, with optional lot and expiry, optionally
 * traced back to a sales order line.
 */
using CYRIVIA.Domain.Entities.MDM;


namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>İrsaliye detay satırı</summary>
public class ShipmentDetail : BaseEntity
{
    public int ShipmentId { get; set; }
    /// <summary>
    /// Numbers this line within the shipment given by ShipmentId.
    /// </summary>
    public int LineNumber { get; set; }
    public int? SalesOrderDetailId { get; set; }
    public int ProductId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal ShippedQuantity { get; set; }
    public int UnitId { get; set; }


    public virtual Shipment Shipment { get; set; } = null!;
    public virtual Product Product { get; set; } = null!;
    public virtual Unit Unit { get; set; } = null!;
}
