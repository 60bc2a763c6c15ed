/*
 * Models purchasing: a purchase order with its lines, and goods receipts with their lines that
 * record what arrived. A receipt can point to an order through PurchaseOrderId, and a receipt line
 * to an order line through OrderDetailId; both links are optional, so goods can be received with
 * no order. The order also carries unsaved selection, delivery and invoice fields, and
 * InvoiceBadge and the open-state and status-text helpers are derived from these.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Terminology;

namespace CYRIVIA.Domain.Entities.Purchasing;

public class PurchaseOrder : AuditableEntity
{
    public string OrderNumber { get; set; }
    public DateTime OrderDate { get; set; }
    public int SupplierId { get; set; }
    public int DeliveryWarehouseId { get; set; }
    public DateTime RequestedDeliveryDate { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public int CurrencyId { get; set; }
    public OrderStatus Status { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// NotMapped fields are not stored. DeliveryPercent and InvoicePercent stay 0 unless a caller
    /// fills them after loading, and InvoiceBadge reads whatever value was set.
    /// </summary>
    [NotMapped]
    public bool IsSelected { get; set; }

    [NotMapped]
    public int DeliveryPercent { get; set; }

    [NotMapped]
    public int InvoicePercent { get; set; }

    [NotMapped]
    public string InvoiceBadge
    {
        // Thresholds: 0 or any negative value gives "Yok", 1 to 99 gives "Kısmi", and 100 or more
        // gives "Tam". For example, 40 gives "Kısmi" and 120 gives "Tam".
        get
        {
            if (InvoicePercent <= 0) return "Yok";
            if (InvoicePercent < 100) return "Kısmi";
            return "Tam";
        }
    }

    // Navigation
    public virtual BusinessPartner Supplier { get; set; }
    public virtual MDM.Warehouse DeliveryWarehouse { get; set; }
    public virtual Currency Currency { get; set; }
    public virtual ICollection<PurchaseOrderDetail> Details { get; set; } = new List<PurchaseOrderDetail>();
    public virtual ICollection<GoodsReceipt> GoodsReceipts { get; set; } = new List<GoodsReceipt>();

    // ── Computed helpers ──
    /// <summary>True if order is in an open/non-terminal state (not Delivered or Cancelled).</summary>
    [NotMapped]
    public bool IsOpenOrder =>
        Status is not (OrderStatus.Delivered or OrderStatus.Cancelled);

    /// <summary>Human-friendly Turkish status label (single source → PurchaseOrderStatusText).</summary>
    [NotMapped]
    public string StatusDisplayText => PurchaseOrderStatusText.Coz(Status);
}

public class PurchaseOrderDetail : BaseEntity
{
    public int PurchaseOrderId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public decimal OrderedQuantity { get; set; }
    /// <summary>
    /// RemainingQuantity is OrderedQuantity minus ReceivedQuantity. With 100 ordered and 30
    /// received it is 70; with 120 received it is -20, because nothing here limits
    /// ReceivedQuantity.
    /// </summary>
    public decimal ReceivedQuantity { get; set; }
    public int UnitId { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// LineTotal and TaxAmount are stored values, and nothing in this class derives them from
    /// quantity, price or TaxRate. Whoever changes those inputs must update them as well.
    /// </summary>
    public decimal LineTotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public int? TaxId { get; set; }
    public string? SupplierLotNumber { get; set; }
    public string? InternalLotNumber { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }

    // Navigation
    public virtual PurchaseOrder PurchaseOrder { get; set; }
    public virtual Product Product { get; set; }
    public virtual Unit Unit { get; set; }

    // Calculated
    public decimal RemainingQuantity => OrderedQuantity - ReceivedQuantity;
}

public class GoodsReceipt : AuditableEntity
{
    public string ReceiptNumber { get; set; }
    public DateTime ReceiptDate { get; set; }
    /// <summary>
    /// Nullable, so a receipt can exist without a purchase order, while SupplierId and WarehouseId
    /// are always required.
    /// </summary>
    public int? PurchaseOrderId { get; set; }
    public int SupplierId { get; set; }
    public int? SupplierBranchId { get; set; }  // Multi-branch: Şube referansı
    public int WarehouseId { get; set; }
    public int ReceivedBy { get; set; }
    /// <summary>
    /// Status is free text, not the OrderStatus enum used by the order, so any comparison depends
    /// on the exact uppercase spelling.
    /// </summary>
    public string Status { get; set; } = "PENDING"; // PENDING, CONFIRMED, CANCELLED

    // E-İrsaliye & Sevk Bilgileri (UBL uyumlu)
    public string? EDespatchUUID { get; set; }
    public string? DespatchNumber { get; set; }
    public DateTime? DespatchDate { get; set; }
    public string? VehicleNumber { get; set; }
    public string? TrailerPlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    public string? CarrierName { get; set; }
    public DateTime? ShippedDate { get; set; }

    /// <summary>Ek dorseler (JSON array): [{"plate":"34DRS002","capacityM3":87.3}]</summary>
    public string? ExtraTrailerPlates { get; set; }

    [NotMapped]
    public bool IsSelected { get; set; }

    // Navigation
    public virtual PurchaseOrder PurchaseOrder { get; set; }
    public virtual BusinessPartner Supplier { get; set; }
    public virtual MDM.Warehouse Warehouse { get; set; }
    public virtual ICollection<GoodsReceiptDetail> Details { get; set; } = new List<GoodsReceiptDetail>();
}

public class GoodsReceiptDetail : BaseEntity
{
    public int ReceiptId { get; set; }
    /// <summary>
    /// Optional link to the order line that this receipt line fulfils. A null value means the line
    /// arrived without an order line.
    /// </summary>
    public int? OrderDetailId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public string? SupplierLotNumber { get; set; }
    public string? InternalLotNumber { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal ReceivedQuantity { get; set; }
    /// <summary>
    /// ReceivedQuantity and AcceptedQuantity are kept separately, and nothing here keeps
    /// AcceptedQuantity at or below ReceivedQuantity.
    /// </summary>
    public decimal AcceptedQuantity { get; set; }
    public int UnitId { get; set; }
    public int? InventoryLotId { get; set; }

    // Kalite/Durum (Alıcı işaretler - Aday A)
    // Boş = şartsız kabul. Diğer değerler: NONCONFORMING, CONDITIONAL_ACCEPT
    public string? ConditionCode { get; set; }
    public string? ConditionNote { get; set; }
    public int? ConditionBy { get; set; }
    public DateTime? ConditionAt { get; set; }

    // Navigation
    [ForeignKey(nameof(ReceiptId))]
    public virtual GoodsReceipt GoodsReceipt { get; set; }
    /// <summary>
    /// GoodsReceipt above needs its ForeignKey attribute because its key is named ReceiptId, not
    /// GoodsReceiptId. OrderDetail and OrderDetailId already follow the navigation-name-plus-Id
    /// pattern, so they need no attribute.
    /// </summary>
    public virtual PurchaseOrderDetail OrderDetail { get; set; }
    public virtual Product Product { get; set; }
    public virtual Unit Unit { get; set; }
}
