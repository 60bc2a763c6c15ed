/*
 * Carries one product line of a dispatch: its route position, order and product ids, ordered
 * versus prepared quantity, lot data, status and ready-made display strings, with an optional link
 * to the DispatchItemGroup it is shown under.
 */
namespace CYRIVIA.Desktop.ViewModels.Sales;

public class DispatchDetailItemDto
{
    public int Id { get; set; }
    public int RouteOrder { get; set; }
    public int StopKey { get; set; }
    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public int SalesOrderId { get; set; }
    public int ProductId { get; set; }

    public decimal OrderedQuantity { get; set; }
    public decimal PreparedQuantity { get; set; }

    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public CYRIVIA.Domain.Enums.DispatchItemStatus ItemStatus { get; set; }

    public string CustomerName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string OrderNumber { get; set; } = "";

    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "";

    public string StatusText { get; set; } = "";

    /// <summary>
    /// True if either a non-blank lot number or an expiry date is present, so a whitespace-only lot
    /// with no expiry gives false.
    /// </summary>
    public bool HasLotInfo =>
        !string.IsNullOrWhiteSpace(LotNumber) || ExpiryDate.HasValue;

    public DispatchItemGroup? Grup { get; set; }
    public bool ShowStatusBadge { get; set; }
}
