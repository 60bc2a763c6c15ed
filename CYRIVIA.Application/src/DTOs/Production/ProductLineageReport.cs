namespace CYRIVIA.Application.DTOs.Production;

// Node in the lineage tree (either upstream source or downstream usage)
public sealed record LineageNode(
    int ProductId,
    string ProductCode,
    string ProductName,
    string ProductType,
    LineageDirection Direction,
    int Level,
    decimal? Quantity,
    string Unit,
    LineageBadges Badges,
    bool IsCenter,
    bool DepthTruncated,
    decimal? UnitCost = null,
    decimal? StockQuantity = null,
    string? StockUnit = null,
    string? SupplierName = null,
    decimal? SupplierPrice = null
);

// Badge indicators for product properties
public sealed record LineageBadges(
    bool CanBeProduced,
    bool CanBePackaged,
    bool CanBePurchased,
    bool IsRawMaterial
);
