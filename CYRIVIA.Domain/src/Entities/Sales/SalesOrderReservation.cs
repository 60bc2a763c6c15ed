namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış siparişi satırının bir lottaki stok rezervi. Açık rezerv: ReleasedDate boş;
/// açık miktar = Quantity − ReleasedQuantity (lot biriminde). Satır + lot başına tek açık kayıt.
/// </summary>
public class SalesOrderReservation
{
    public int Id { get; set; }
    public int SalesOrderId { get; set; }
    public int SalesOrderDetailId { get; set; }
    public int InventoryLotId { get; set; }
    public int? LotUnitId { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReleasedQuantity { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public int? CreatedBy { get; set; }
    public DateTime? ReleasedDate { get; set; }
    /// <summary><see cref="SalesReservationReleaseReasons"/> sabitlerinden biri.</summary>
    public string? ReleaseReason { get; set; }

    public decimal AcikMiktar => Quantity - ReleasedQuantity;
}
