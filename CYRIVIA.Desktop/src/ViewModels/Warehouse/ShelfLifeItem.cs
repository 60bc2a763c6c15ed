namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// One lot row of the shelf-life list. RemainingDays is null when the lot has no expiry date;
/// a lot is expired when fewer than 0 days remain.
/// </summary>
public class ShelfLifeItem
{
    public int Id { get; set; }
    public string? LotNumber { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitCost { get; set; }
    public decimal TotalValue { get; set; }
    public int? RemainingDays { get; set; }
    public int ShelfLifeDays { get; set; }
    public int FefoOrder { get; set; }

    public bool IsExpired => RemainingDays < 0;
}
