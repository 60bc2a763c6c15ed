namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Stock/quality row of an invoice line on the purchase invoice edit screen: the goods receipt
/// lot it went into, the lot's stock before and after that receipt, and its inspection result.
/// </summary>
public class LineStockVM
{
    public string ProductName { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string LotNumber { get; set; } = string.Empty;
    public string? SupplierLotNumber { get; set; }
    public decimal AcceptedQuantity { get; set; }
    public decimal StockBefore { get; set; }
    public decimal StockAfter { get; set; }
    public string QualityStatusText { get; set; } = "—";
    public string InspectionResultText { get; set; } = "—";
    public decimal? QualityScore { get; set; }
    public DateTime? InspectionDate { get; set; }
}
