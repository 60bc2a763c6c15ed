/*
 * Stock transfer shapes: header and detail read models, a list row, a filter, and requests to
 * create, update, ship and receive, plus lot lookup and an e-dispatch decision. The detail model
 * inherits the header, so the full view is the header plus lines and history. Ship and receive
 * requests point at existing lines by DetailId and carry one quantity each. Update types use
 * nullable fields so unset values can be told apart from supplied ones.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Warehouse
{
    /// <summary>
    /// Stok transferi başlık bilgisi. Eksik depo adı boş metin, eksik lokasyon kodu null olur.
    /// </summary>
    public class StockTransferDto
    {
        public int Id { get; set; }
        public string TransferNumber { get; set; } = string.Empty;
        public DateTime TransferDate { get; set; }
        public int FromWarehouseId { get; set; }
        public string FromWarehouseName { get; set; } = string.Empty;
        public int? FromLocationId { get; set; }
        public string? FromLocationCode { get; set; }
        public int ToWarehouseId { get; set; }
        public string ToWarehouseName { get; set; } = string.Empty;
        public int? ToLocationId { get; set; }
        public string? ToLocationCode { get; set; }
        /// <summary>
        /// The display texts are stored beside the enums and are not derived from them here, so
        /// they can differ.
        /// </summary>
        public TransferStatus Status { get; set; }
        public string StatusDisplay { get; set; } = string.Empty;
        public TransferType TransferType { get; set; }
        public string TransferTypeDisplay { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// Each stage date and actor is nullable and stays empty until that stage is filled.
        /// </summary>
        public DateTime? ShippedDate { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string? ReceivedBy { get; set; }
        public string? Notes { get; set; }
        public int? RequestedByUserId { get; set; }
        public DateTime? RequestedDate { get; set; }
        public int? PreparedByUserId { get; set; }
        public DateTime? PreparedDate { get; set; }
        public int? ProductionOrderId { get; set; }
        public int? PackagingOrderId { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? CreatedById { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }

    /// <summary>
    /// Transfer detayı: başlık, kalemler ve tarihçe.
    /// </summary>
    public class StockTransferDetailDto : StockTransferDto
    {
        /// <summary>
        /// LocalDispatchNumber is only on the detail view, not on the header or list row.
        /// </summary>
        public string? LocalDispatchNumber { get; set; }
        public List<TransferDetailDto> Details { get; set; } = new();
        public List<TransferHistoryDto> History { get; set; } = new();
    }

    /// <summary>Transfer kalemi.</summary>
    public class TransferDetailDto
    {
        public int Id { get; set; }
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// RemainingDays is stored as given, not computed from ExpiryDate.
        /// </summary>
        public int? RemainingDays { get; set; }
        public int UnitId { get; set; }
        public string UnitCode { get; set; } = string.Empty;
        /// <summary>
        /// Requested, shipped and received quantities are separate values per line; nothing here
        /// enforces an order among them.
        /// </summary>
        public decimal RequestedQuantity { get; set; }
        public decimal ShippedQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>Transfer tarihçesindeki bir adım.</summary>
    public class TransferHistoryDto
    {
        public DateTime Timestamp { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? UserName { get; set; }
    }

    /// <summary>Transfer listesi satırı, kalem toplamlarıyla.</summary>
    public class StockTransferListDto
    {
        /// <summary>
        /// The list row carries warehouse names but no warehouse or location ids.
        /// </summary>
        public int Id { get; set; }
        public string TransferNumber { get; set; } = string.Empty;
        public DateTime TransferDate { get; set; }
        public string FromWarehouseName { get; set; } = string.Empty;
        public string ToWarehouseName { get; set; } = string.Empty;
        public TransferStatus Status { get; set; }
        public string StatusDisplay { get; set; } = string.Empty;
        public TransferType TransferType { get; set; }
        public string TransferTypeDisplay { get; set; } = string.Empty;
        /// <summary>
        /// DetailCount and the three totals are stored, not summed here.
        /// </summary>
        public int DetailCount { get; set; }
        public decimal TotalRequestedQuantity { get; set; }
        public decimal TotalShippedQuantity { get; set; }
        public decimal TotalReceivedQuantity { get; set; }
        public string? Description { get; set; }
        public DateTime? ShippedDate { get; set; }
        public DateTime? ReceivedDate { get; set; }
    }

    /// <summary>
    /// Transfer listesi filtresi. Sayfalar 1'den başlar; SortBy boşsa tarihe göre sıralanır.
    /// </summary>
    public class StockTransferFilterDto
    {
        public string? SearchText { get; set; }
        public int? FromWarehouseId { get; set; }
        public int? ToWarehouseId { get; set; }
        public TransferStatus? Status { get; set; }
        public TransferType? TransferType { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string? SortBy { get; set; }
        /// <summary>
        /// Defaults to true, so the order is descending unless a caller sets it false.
        /// </summary>
        public bool SortDescending { get; set; } = true;
        /// <summary>
        /// Paging defaults to the first page of 20 rows.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }

    /// <summary>Yeni transfer; kalemler verildikleri sırayla 1'den numaralanır.</summary>
    public class CreateStockTransferDto
    {
        /// <summary>
        /// Defaults to local time when the request object is constructed, which can be earlier than
        /// when it is submitted.
        /// </summary>
        public DateTime TransferDate { get; set; } = DateTime.Now;
        public int FromWarehouseId { get; set; }
        public int? FromLocationId { get; set; }
        public int ToWarehouseId { get; set; }
        public int? ToLocationId { get; set; }
        public TransferType TransferType { get; set; }
        public string? Description { get; set; }
        public string? Notes { get; set; }
        public int? ProductionOrderId { get; set; }
        public int? PackagingOrderId { get; set; }
        /// <summary>
        /// CreatedById is set by the caller and may be null.
        /// </summary>
        public int? CreatedById { get; set; }
        public List<CreateTransferDetailDto> Details { get; set; } = new();
    }

    /// <summary>
    /// Transfer güncellemesi: yalnız dolu alanlar uygulanır; Details verilirse kalemlerin yerine geçer.
    /// </summary>
    public class UpdateStockTransferDto
    {
        /// <summary>
        /// Each field is nullable so an unset value is distinguishable from a supplied one.
        /// </summary>
        public DateTime? TransferDate { get; set; }
        public int? FromWarehouseId { get; set; }
        public int? FromLocationId { get; set; }
        public int? ToWarehouseId { get; set; }
        public int? ToLocationId { get; set; }
        public string? Description { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Unlike the create request this list has no initializer, so null is distinct from an
        /// empty list.
        /// </summary>
        public List<CreateTransferDetailDto>? Details { get; set; }
    }

    /// <summary>Transfere eklenecek kalem.</summary>
    public class CreateTransferDetailDto
    {
        public int ProductId { get; set; }
        /// <summary>
        /// InventoryLotId, LotNumber and ExpiryDate are all optional and not tied to each other
        /// here.
        /// </summary>
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int UnitId { get; set; }
        public decimal RequestedQuantity { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>Kalem güncellemesi: yalnız dolu alanlar uygulanır.</summary>
    public class UpdateTransferDetailDto
    {
        /// <summary>
        /// The line itself is not identified in this type.
        /// </summary>
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public decimal? RequestedQuantity { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>Sevk isteği.</summary>
    public class ShipTransferDto
    {
        /// <summary>
        /// Details starts empty; each entry points at an existing line by DetailId.
        /// </summary>
        public int? ShippedById { get; set; }
        public string? Notes { get; set; }
        public List<ShipDetailDto> Details { get; set; } = new();
    }

    /// <summary>Sevk edilen kalem miktarı.</summary>
    public class ShipDetailDto
    {
        /// <summary>
        /// DetailId refers to a TransferDetailDto Id.
        /// </summary>
        public int DetailId { get; set; }
        public decimal ShippedQuantity { get; set; }
    }

    /// <summary>Hedef depoda kabul isteği.</summary>
    public class ReceiveTransferDto
    {
        public int? ReceivedById { get; set; }
        public string? ReceivedByName { get; set; }
        /// <summary>
        /// Defaults to local time at construction, like TransferDate on create.
        /// </summary>
        public DateTime ReceivedDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Nullable, so a receive can leave the destination location unset.
        /// </summary>
        public int? ToLocationId { get; set; }
        public string? Notes { get; set; }
        public List<ReceiveDetailDto> Details { get; set; } = new();
    }

    /// <summary>Teslim alınan kalem miktarı.</summary>
    public class ReceiveDetailDto
    {
        /// <summary>
        /// DetailId refers to a TransferDetailDto Id.
        /// </summary>
        public int DetailId { get; set; }
        public decimal ReceivedQuantity { get; set; }
    }

    /// <summary>Kaynak depodaki ürünün kullanılabilir lotu.</summary>
    public class AvailableLotDto
    {
        public int InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public DateTime? ManufacturingDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? RemainingDays { get; set; }
        /// <summary>
        /// QualityStatus and LocationCode sit beside the quantity; nothing here filters lots by
        /// them.
        /// </summary>
        public decimal AvailableQuantity { get; set; }
        public string UnitCode { get; set; } = string.Empty;
        public string QualityStatus { get; set; } = string.Empty;
        public string? LocationCode { get; set; }
    }

    /// <summary>Transfer için e-irsaliye gerekip gerekmediği kararı ve gerekçesi.</summary>
    public class TransferEDispatchDecision
    {
        public bool RequiresEDispatch { get; set; }
        /// <summary>
        /// Reason is nullable and may be empty for either decision.
        /// </summary>
        public string? Reason { get; set; }
    }
}
