namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Üretim emrine bağlı olan satınalma emrinin (ilk bağlı kalem / ana hammadde)
/// satırları.
/// </summary>
public record LinkedOrderLine(
    int ProductId,
    string ProductCode,
    string ProductName,
    string UnitName,
    decimal? OrderedQuantity,
    decimal ReceivedInThisReceipt,
    decimal? TotalReceived,
    decimal? RemainingQuantity);
