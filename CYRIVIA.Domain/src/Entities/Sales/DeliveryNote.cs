/*
 * Models a sales delivery note and its lines. The header records dates, customer and branch, one
 * or several source orders, warehouse, dispatch list, transport and driver data, invoicing
 * progress and e-dispatch status, and Details holds the shipped lines. Each DeliveryNoteDetail
 * stores shipped and invoiced quantity, with OpenToInvoice computed as their difference. It also
 * holds lot, location and packaging data, and rejected, defective and waste quantities with their
 * notes.
 */
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Sevk irsaliyesi. Bir ya da birden çok siparişten (SalesOrderIds) çıkar, sevk listesine
/// (DispatchListId) bağlanabilir, e-İrsaliye olarak entegratöre gönderilir; faturalanan miktar
/// satır bazında izlenir (InvoicedQuantity → IsFullyInvoiced).
/// </summary>
public class DeliveryNote : AuditableEntity
{
    public string DeliveryNoteNumber { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to DateTime.Today, the local date at midnight when the object is created.
    /// </summary>
    public DateTime DeliveryDate { get; set; } = DateTime.Today;
    public DateTime? ShippedDate { get; set; }
    public DateTime? DeliveredDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }

    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    /// <summary>
    /// Holds a single order. When several orders feed the note, SalesOrderIds holds them as text
    /// such as "12,15,20", and nothing in this class keeps the two fields consistent.
    /// </summary>
    public int? SalesOrderId { get; set; }
    /// <summary>Birden çok siparişten oluşan irsaliyede sipariş Id'leri (virgülle).</summary>
    public string? SalesOrderIds { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? WarehouseId { get; set; }
    public int? DispatchListId { get; set; }
    /// <summary>
    /// A new note starts as DispatchPurpose.MusteriSevki.
    /// </summary>
    public DispatchPurpose DispatchPurpose { get; set; } = DispatchPurpose.MusteriSevki;

    /// <summary>
    /// A new note starts in Draft.
    /// </summary>
    public DeliveryNoteStatus Status { get; set; } = DeliveryNoteStatus.Draft;
    public string? Notes { get; set; }
    public string? ReceiverName { get; set; }
    public string? ProofOfDelivery { get; set; }

    // Taşıma
    public string? ShippingMethod { get; set; }
    public string? Carrier { get; set; }
    public string? TrackingNumber { get; set; }
    public int? VehicleId { get; set; }
    /// <summary>
    /// Plate, driver name, phone and DriverTcNo are separate text fields beside VehicleId and
    /// DriverId. They are not read through the Vehicle or Driver navigations.
    /// </summary>
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    public int? DriverId { get; set; }
    public string? DriverName { get; set; }
    public string? DriverPhone { get; set; }
    public string? DriverTcNo { get; set; }

    // Faturalama
    public bool IsFullyInvoiced { get; set; }
    public decimal InvoicedPercentage { get; set; }

    // e-İrsaliye
    public string? EDispatchUUID { get; set; }
    public string? EDispatchStatus { get; set; }
    public DateTime? EDispatchSentDate { get; set; }

    public virtual BusinessPartner? Customer { get; set; }
    /// <summary>
    /// The branch is also a BusinessPartner, separate from Customer.
    /// </summary>
    public virtual BusinessPartner? CustomerBranch { get; set; }
    public virtual SalesOrder? SalesOrder { get; set; }
    public virtual Address? ShippingAddress { get; set; }
    public virtual MDM.Warehouse? Warehouse { get; set; }
    public virtual DispatchList? DispatchList { get; set; }
    public virtual Vehicle? Vehicle { get; set; }
    public virtual Driver? Driver { get; set; }
    /// <summary>
    /// Starts empty, so lines can be added to a new note directly.
    /// </summary>
    public virtual ICollection<DeliveryNoteDetail> Details { get; set; } = new List<DeliveryNoteDetail>();
}

/// <summary>İrsaliye satırı: sevk edilen miktar, lot ve faturalanan miktar.</summary>
public class DeliveryNoteDetail : BaseEntity
{
    public int DeliveryNoteId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public int? SalesOrderDetailId { get; set; }
    public decimal QuantityShipped { get; set; }
    public decimal InvoicedQuantity { get; set; }
    /// <summary>Faturalanmamış sevk miktarı.</summary>
    public decimal OpenToInvoice => QuantityShipped - InvoicedQuantity;
    public int? InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? WarehouseLocationId { get; set; }
    public int? PackageDefinitionId { get; set; }
    /// <summary>
    /// CaseQuantity and UnitsPerCase are stored apart from QuantityShipped and not multiplied out
    /// here.
    /// </summary>
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    /// <summary>
    /// Rejected, defective and waste quantities are non-null and start at 0. This class does not
    /// check them against QuantityShipped.
    /// </summary>
    public decimal RejectedQuantity { get; set; }
    public decimal DefectiveQuantity { get; set; }
    /// <summary>Kusurlu miktarın akıbeti (<see cref="ReturnDisposition"/> sabitleri).</summary>
    public string? DefectiveDisposition { get; set; }
    public decimal WasteQuantity { get; set; }
    public string? WasteReason { get; set; }
    public string? Notes { get; set; }

    public virtual DeliveryNote? DeliveryNote { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Unit? Unit { get; set; }
    public virtual SalesOrderDetail? SalesOrderDetail { get; set; }
    /// <summary>
    /// Fully qualified because Warehouse names both a namespace and, under MDM, an entity in this
    /// file's scope.
    /// </summary>
    public virtual CYRIVIA.Domain.Entities.Warehouse.InventoryLot? InventoryLot { get; set; }
    public virtual WarehouseLocation? WarehouseLocation { get; set; }
}
