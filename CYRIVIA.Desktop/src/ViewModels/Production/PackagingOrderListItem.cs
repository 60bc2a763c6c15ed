/*
 * Flat row for the packaging order list. It carries the order header, source product codes,
 * planned and actual source quantities, and counts of lines and planned and packed packages, so
 * the grid needs no navigation properties. Only StatusText is computed: on every read it turns
 * Status into its description through EnumHelper.
 */
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>A row of the packaging order list (a PackagingOrder with its product and line totals).</summary>
public class PackagingOrderListItem
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public DateTime? PlannedStartDate { get; set; }
    public PackagingOrderStatus Status { get; set; }
    public int Priority { get; set; }
    public int SourceProductId { get; set; }
    public string SourceProductCode { get; set; } = string.Empty;
    public string SourceProductName { get; set; } = string.Empty;
    public decimal PlannedSourceQuantity { get; set; }
    public decimal ActualSourceQuantity { get; set; }
    public string SourceUnitCode { get; set; } = string.Empty;
    public string? SourceLotNumber { get; set; }
    public string? ProductionOrderNumber { get; set; }
    public string? ProductionLineName { get; set; }
    public int LineCount { get; set; }
    public int PlannedPackages { get; set; }
    public int PackedPackages { get; set; }
    public string? Notes { get; set; }

    public string StatusText => CYRIVIA.Desktop.Helpers.EnumHelper.GetDescription(Status);
}
