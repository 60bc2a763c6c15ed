namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>The product a scanned barcode (unit or case GTIN) belongs to.</summary>
public class ScannedProductInfo
{
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string? GTIN { get; set; }
    public decimal? NetWeight { get; set; }
    public int? ShelfLifeDays { get; set; }
}

/// <summary>Stock totals of the scanned product over its lots with positive quantity.</summary>
public class StockInfoModel
{
    public decimal TotalQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public int LotCount { get; set; }
}

/// <summary>One scan of the session's history, with the operation selected at scan time.</summary>
public class ScanHistoryItem
{
    public DateTime ScanTime { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public bool IsValid { get; set; }
}
