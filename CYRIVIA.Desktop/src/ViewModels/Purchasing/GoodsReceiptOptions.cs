namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>An open purchase order offered when lines are taken over into a goods receipt.</summary>
public class PurchaseOrderOptionVM
{
    public int Id { get; init; }
    public string OrderNumber { get; init; } = "";
    public DateTime OrderDate { get; init; }
    public string SupplierName { get; init; } = "";
    public string Display => $"{OrderNumber} · {OrderDate:dd.MM.yyyy} · {SupplierName}";
}

/// <summary>A goods receipt offered for linking.</summary>
public class GoodsReceiptOptionVM
{
    public int Id { get; init; }
    public string ReceiptNumber { get; init; } = "";
    public DateTime ReceiptDate { get; init; }
    public string? DespatchNumber { get; init; }
    public string Display => $"{ReceiptNumber} · {ReceiptDate:dd.MM.yyyy}" + (string.IsNullOrWhiteSpace(DespatchNumber) ? "" : $" · {DespatchNumber}");
}

/// <summary>A stock transfer on its way to a warehouse, listed on the receipts page's incoming tab.</summary>
public class IncomingTransferRow
{
    public int Id { get; init; }
    public string TransferNumber { get; init; } = "";
    public DateTime TransferDate { get; init; }
    public string FromWarehouse { get; init; } = "";
    public string ToWarehouse { get; init; } = "";
    public string StatusDisplay { get; init; } = "";
    public DateTime? ShippedDate { get; init; }
    public bool RequiresEDispatch { get; init; }
    public int LineCount { get; init; }
}
