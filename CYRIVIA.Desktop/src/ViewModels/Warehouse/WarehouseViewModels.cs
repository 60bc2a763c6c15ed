/*
 * Immutable display records for warehouse locations, per-product stock totals and recent stock
 * transactions.
 */
namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Zone is nullable, so a location may carry no zone at all.
/// </summary>
public record WarehouseLocationItem(int Id, string Code, string Name, string? Zone, bool IsActive);

public record WarehouseStockItem(
    int ProductId,
    string ProductCode,
    string ProductName,
    decimal TotalQuantity,
    string UnitName,
    int LotCount);

public record RecentTransactionItem(
    DateTime Date,
    string ProductName,
    string TransactionType,
    decimal Quantity,
    string UnitName,
    string LotNumber,
    string ReferenceNumber);
