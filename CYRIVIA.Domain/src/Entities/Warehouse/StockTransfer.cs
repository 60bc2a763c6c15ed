/*
 * Moves stock between two warehouses, with each side optionally narrowed to a shelf location and
 * the lines held in Details. Request, preparation, shipping and receipt each have their own actor
 * and date fields. A separate group holds the vehicle, driver and electronic dispatch data for the
 * move.
 */
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Depolar Arası Stok Transferi</summary>
public class StockTransfer : AuditableEntity
{
    public string TransferNumber { get; set; } = null!;
    public DateTime TransferDate { get; set; }
    public int FromWarehouseId { get; set; }
    public int? FromLocationId { get; set; }
    public int ToWarehouseId { get; set; }
    public int? ToLocationId { get; set; }
    /// <summary>
    /// New transfers start as Draft with the Normal type; ShippedDate and ReceivedDate stay null
    /// until set.
    /// </summary>
    public TransferStatus Status { get; set; } = TransferStatus.Draft;
    public TransferType TransferType { get; set; } = TransferType.Normal;
    public string? Description { get; set; }
    public DateTime? ShippedDate { get; set; }
    public DateTime? ReceivedDate { get; set; }
    public string? ReceivedBy { get; set; }
    public string? Notes { get; set; }
    public int? RequestedByUserId { get; set; }
    public DateTime? RequestedDate { get; set; }
    public int? PreparedByUserId { get; set; }
    public DateTime? PreparedDate { get; set; }
    /// <summary>
    /// Optional links to the production or packaging order the transfer serves.
    /// </summary>
    public int? ProductionOrderId { get; set; }
    public int? PackagingOrderId { get; set; }

    // E-İrsaliye Bilgileri
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    /// <summary>
    /// Nullable, so besides true and false it can be left unset.
    /// </summary>
    public bool? RequiresEDispatch { get; set; }
    public string? EDispatchUUID { get; set; }
    public DateTime? EDispatchSentDate { get; set; }
    public string? EDispatchStatus { get; set; }
    public string? LocalDispatchNumber { get; set; }

    public virtual Entities.MDM.Warehouse FromWarehouse { get; set; } = null!;
    public virtual WarehouseLocation? FromLocation { get; set; }
    public virtual Entities.MDM.Warehouse ToWarehouse { get; set; } = null!;
    public virtual WarehouseLocation? ToLocation { get; set; }
    public virtual ICollection<StockTransferDetail> Details { get; set; } = new List<StockTransferDetail>();
}
