namespace CYRIVIA.Application.DTOs;

/// <summary>
/// Bir stok hareketi. Depo, ürün ve birim kodla/adla taşınır; kayıt sırasında kimliklere çevrilir.
/// Quantity işaretlidir: çıkışlar eksi, girişler artı.
/// </summary>
public class InventoryTransactionDto
{
    public int Id { get; set; }
    public DateTime TransactionDate { get; set; }
    public string TransactionType { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string LotNumber { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
}

/// <summary>Bir deponun ürün bazında stok özeti (aktif lotların toplamı).</summary>
public class InventorySummaryDto
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal TotalQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public int LotCount { get; set; }
}
