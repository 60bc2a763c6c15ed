/*
 * A shipment header for a customer, sent from one warehouse to a shipping address and optionally
 * tied to a sales order, with planned and actual dates and its lines in Details.
 */
using CYRIVIA.Domain.Entities.MDM;


namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Sevkiyat belgesi</summary>
public class Shipment : AuditableEntity
{
    public string ShipmentNumber { get; set; } = null!;
    public DateTime ShipmentDate { get; set; }
    public int? SalesOrderId { get; set; }
    public int CustomerId { get; set; }
    public int WarehouseId { get; set; }
    public int ShippingAddressId { get; set; }
    public DateTime PlannedShipmentDate { get; set; }
    public DateTime? ActualShipmentDate { get; set; }
    /// <summary>
    /// Status is free text and starts as "PREPARING" on a new instance.
    /// </summary>
    public string Status { get; set; } = "PREPARING";


    public virtual BusinessPartner Customer { get; set; } = null!;
    public virtual Entities.MDM.Warehouse Warehouse { get; set; } = null!;
    public virtual Address ShippingAddress { get; set; } = null!;
    public virtual ICollection<ShipmentDetail> Details { get; set; } = new List<ShipmentDetail>();
}
