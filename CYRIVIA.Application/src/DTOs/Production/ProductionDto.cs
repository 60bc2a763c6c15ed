/*
 * Data-transfer shapes for production orders and their batches. The read models,
 * ProductionOrderDto and ProductionBatchDto, carry stored values plus read-only properties
 * computed on each access. The order's totals, completion figures and average yield are derived
 * from its Batches list, and each batch's yield comes from its own planned and good quantities.
 * The remaining classes are request payloads for creating, updating, filtering and paging orders
 * and for creating and completing batches.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Production;

// Production Order DTOs
public class ProductionOrderDto
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = null!;
    public string OrderType { get; set; } = null!;

    // Product Info
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = null!;
    public string ProductName { get; set; } = null!;
    public int BOMId { get; set; }
    public string BOMCode { get; set; } = null!;
    public string BOMVersion { get; set; } = null!;

    // Quantities
    public decimal PlannedQuantity { get; set; }
    public decimal? ActualQuantity { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = null!;
    public string UnitName { get; set; } = null!;

    // Location & Routing
    public int? ProductionLineId { get; set; }
    public string? ProductionLineCode { get; set; }
    public string? ProductionLineName { get; set; }
    public int? RoutingId { get; set; }
    public string? RoutingCode { get; set; }
    public string? RoutingName { get; set; }

    // Schedule
    public DateTime PlannedStartDate { get; set; }
    public DateTime PlannedEndDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }

    // Status
    public ProductionStatus Status { get; set; }
    /// <summary>
    /// Gives the enum member's name, so renaming a ProductionStatus member changes this text.
    /// </summary>
    public string StatusText => Status.ToString();
    public int Priority { get; set; }

    // References
    public string? CustomerOrderNumber { get; set; }
    public string? Notes { get; set; }

    // Audit
    public DateTime CreatedDate { get; set; }
    public string CreatedBy { get; set; } = null!;
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    
    // Batches
    public List<ProductionBatchDto> Batches { get; set; } = new();
    /// <summary>
    /// Reflects the current Batches list, so it is zero until batches are loaded into it.
    /// </summary>
    public int BatchCount => Batches.Count;
    
    // Computed properties
    public decimal CompletedQuantity => Batches
        .Where(b => b.Status == "COMPLETED")
        .Sum(b => b.GoodQuantity ?? 0);
    
    /// <summary>
    /// Uses CompletedQuantity, which counts GoodQuantity only from batches whose Status is exactly
    /// "COMPLETED"; for example, 200 planned and 50 good completed gives 25. A planned quantity of
    /// zero or less returns 0 instead of dividing, and the result can exceed 100.
    /// </summary>
    public decimal CompletionPercentage => 
        PlannedQuantity > 0 ? (CompletedQuantity / PlannedQuantity) * 100 : 0;
    
    /// <summary>
    /// Unlike CompletedQuantity, this sums scrap from every batch whatever its status, and a null
    /// scrap counts as 0.
    /// </summary>
    public decimal ScrapQuantity => 
        Batches.Sum(b => b.ScrapQuantity ?? 0);
    
    /// <summary>
    /// A plain mean over batches that have a yield, not weighted by size: batches at 80 and 100
    /// give 90 whatever their quantities. Returns null rather than 0 when no batch has a yield.
    /// </summary>
    public decimal? AverageYield => 
        Batches.Any(b => b.YieldPercentage.HasValue)
            ? Batches.Where(b => b.YieldPercentage.HasValue).Average(b => b.YieldPercentage!.Value)
            : null;
}

/// <summary>
/// Status is free text here, not an enum, and the order's CompletedQuantity matches it
/// case-sensitively against "COMPLETED".
/// </summary>
public class ProductionBatchDto
{
    public int Id { get; set; }
    public string BatchNumber { get; set; } = null!;
    public int ProductionOrderId { get; set; }
    public string ProductionOrderNumber { get; set; } = null!;
    
    // Product Info
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = null!;
    public string ProductName { get; set; } = null!;
    
    // Dates
    public DateTime ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    
    // Quantities
    public decimal PlannedQuantity { get; set; }
    public decimal? ProducedQuantity { get; set; }
    /// <summary>
    /// Numerator of YieldPercentage: planned 100 and good 95 gives 95. Yield is null while this is
    /// null or when planned is zero or less.
    /// </summary>
    public decimal? GoodQuantity { get; set; }
    public decimal? ScrapQuantity { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = null!;
    
    // Status
    public string Status { get; set; } = null!;
    public string QualityStatus { get; set; } = null!;
    
    // Location
    public int? WarehouseLocationId { get; set; }
    public string? WarehouseLocationCode { get; set; }
    
    // Inventory
    public bool IsInventoryCreated { get; set; }
    public int? InventoryLotId { get; set; }
    public string? InventoryLotNumber { get; set; }
    
    // Notes
    public string? Notes { get; set; }
    
    // Audit
    public DateTime CreatedDate { get; set; }
    public string CreatedBy { get; set; } = null!;
    
    // Computed properties
    public decimal? YieldPercentage => 
        PlannedQuantity > 0 && GoodQuantity.HasValue
            ? (GoodQuantity.Value / PlannedQuantity) * 100
            : null;

    /// <summary>
    /// Counts from midnight today, and the cast drops the fraction: an expiry at noon tomorrow is
    /// 1.5 days, giving 1. Past dates give negative numbers, and a missing expiry gives
    /// int.MaxValue so it sorts after every dated batch.
    /// </summary>
    public int DaysToExpiry => 
        ExpiryDate.HasValue
            ? (int)(ExpiryDate.Value - DateTime.Today).TotalDays
            : int.MaxValue;
}

/// <summary>
/// Line shape shared by the create and update requests. LineType is a bare int with no enum shown
/// here.
/// </summary>
public class CreateProductionOrderLineDto
{
    public int? BOMDetailId { get; set; }
    public int ProductId { get; set; }
    public int LineType { get; set; }
    public decimal PlannedQuantity { get; set; }
    public int UnitId { get; set; }
    public int? SourceWarehouseId { get; set; }
}

public class CreateProductionOrderDto
{
    public int ProductId { get; set; }
    public int BOMId { get; set; }
    public decimal PlannedQuantity { get; set; }
    public int UnitId { get; set; }
    public int? ProductionLineId { get; set; }
    public int? RoutingId { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public DateTime PlannedEndDate { get; set; }
    /// <summary>
    /// OrderType and Priority fall back to "STANDARD" and 5 when the caller leaves them unset.
    /// </summary>
    public string OrderType { get; set; } = "STANDARD";
    public int Priority { get; set; } = 5;
    public string? CustomerOrderNumber { get; set; }
    public string? Notes { get; set; }
    
    // Production planning fields
    public int? ProductionGroupId { get; set; }
    public int? ShiftId { get; set; }
    public int? AssignedEmployeeId { get; set; }
    public string? LotNumber { get; set; }
    public bool IsPlanned { get; set; }
    
    // Lines
    public List<CreateProductionOrderLineDto> Lines { get; set; } = new();
}

/// <summary>
/// Carries no ProductId, BOMId, UnitId or OrderType, so those cannot be changed through it. Lines
/// may be null here, whereas CreateProductionOrderDto always starts with an empty list.
/// </summary>
public class UpdateProductionOrderDto
{
    public decimal PlannedQuantity { get; set; }
    public int? ProductionLineId { get; set; }
    public int? RoutingId { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public DateTime PlannedEndDate { get; set; }
    public int Priority { get; set; }
    public string? CustomerOrderNumber { get; set; }
    public string? Notes { get; set; }
    
    // Production planning fields
    public int? ProductionGroupId { get; set; }
    public int? ShiftId { get; set; }
    public int? AssignedEmployeeId { get; set; }
    
    // Lines
    public List<CreateProductionOrderLineDto>? Lines { get; set; }
}

public class ProductionOrderFilterDto
{
    public int? ProductId { get; set; }
    public int? ProductionLineId { get; set; }
    public ProductionStatus? Status { get; set; }
    public string? OrderNumber { get; set; }
    public DateTime? PlannedStartFrom { get; set; }
    public DateTime? PlannedStartTo { get; set; }
    public int? Priority { get; set; }
    
    // Paging
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class CreateProductionBatchDto
{
    public int ProductionOrderId { get; set; }
    public int ProductId { get; set; }
    public decimal PlannedQuantity { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// DateTime.Today is read when the instance is constructed, giving the local date at midnight.
    /// </summary>
    public DateTime ManufacturingDate { get; set; } = DateTime.Today;
    public DateTime? ExpiryDate { get; set; }
    public int? WarehouseLocationId { get; set; }
    public string? Notes { get; set; }
}

public class CompleteBatchDto
{
    /// <summary>
    /// Nothing here checks that GoodQuantity plus ScrapQuantity matches ProducedQuantity. Scrap
    /// alone is optional.
    /// </summary>
    public decimal ProducedQuantity { get; set; }
    public decimal GoodQuantity { get; set; }
    public decimal? ScrapQuantity { get; set; }
    /// <summary>
    /// A plain int, unlike the nullable location on a batch, so an omitted value arrives as 0.
    /// </summary>
    public int WarehouseLocationId { get; set; }
    /// <summary>
    /// Defaults to "Approved", with capitalisation that differs from the upper-case "COMPLETED"
    /// status text.
    /// </summary>
    public string QualityStatus { get; set; } = "Approved";
    public string? Notes { get; set; }
}
