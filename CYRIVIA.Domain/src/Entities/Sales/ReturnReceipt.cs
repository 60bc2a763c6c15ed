using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// İade mal kabulü: müşteriden geri gelen malın depoya kabul belgesi. Satış iade faturasından
/// veya müşterinin iade e-İrsaliyesinden açılır; onaylanınca satırları karantina lotu olarak
/// stoğa girer ve karar (Disposition) ile ayrışır. Status: PENDING, APPROVED, CANCELLED.
/// </summary>
public class ReturnReceipt : BaseEntity
{
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime ReceiptDate { get; set; }
    public int CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int WarehouseId { get; set; }
    public string Status { get; set; } = "PENDING";
    public int ReceivedBy { get; set; }
    public int? OriginalSalesInvoiceId { get; set; }

    public string? DespatchNumber { get; set; }
    public DateTime? DespatchDate { get; set; }
    public string? EDespatchUUID { get; set; }
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public string? Notes { get; set; }

    public virtual ICollection<ReturnReceiptDetail> Details { get; set; } = new List<ReturnReceiptDetail>();
}

/// <summary>İade mal kabulünün bir satırı; onayda oluşan lot InventoryLotId'dedir.</summary>
public class ReturnReceiptDetail : BaseEntity
{
    public int ReceiptId { get; set; }
    public virtual ReturnReceipt? Receipt { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public string? Description { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal AcceptedQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    /// <summary>Karar: QUARANTINE (varsayılan), RESTOCK, SCRAP …</summary>
    public string? Disposition { get; set; }
    public int? InventoryLotId { get; set; }
}
