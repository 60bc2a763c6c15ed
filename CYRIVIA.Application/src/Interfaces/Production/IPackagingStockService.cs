/*
 * Declares the stock side of packaging: checking and selecting source lots, consuming source
 * material, and creating output lots per order or per line. An order is completed either as a
 * handoff between two warehouses or into a single warehouse location.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.DTOs;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Paketlemede kaynak tüketimi ve çıktı lotu stok servisi
/// </summary>
public interface IPackagingStockService
{
    /// <summary>
    /// Unlike CompletePackagingWithInventoryAsync, the target is a warehouse rather than a
    /// location, and the id of the user handing over is passed in.
    /// </summary>
    Task<Result<PackagingCompletionResultDto>> CompletePackagingToHandoffAsync(int packagingOrderId, int sourceWarehouseId, int targetWarehouseId, int handedOverBy, CancellationToken cancellationToken = default);
    Task<Result<PackagingCompletionResultDto>> CompletePackagingWithInventoryAsync(int packagingOrderId, int sourceWarehouseId, int targetLocationId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<PackagingConsumptionDto>>> ConsumeSourceMaterialAsync(int packagingOrderId, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<InventoryLotDto>>> CreateOutputLotsAsync(int packagingOrderId, int warehouseLocationId, CancellationToken cancellationToken = default);
    Task<Result<InventoryLotDto>> CreateLineOutputLotAsync(int lineId, int warehouseLocationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Its parameter order (product, quantity, warehouse) differs from GetAvailableLotsAsync
    /// (product, warehouse, quantity). With integer literals both orders compile, so named
    /// arguments prevent a silent swap.
    /// </summary>
    Task<Result<IEnumerable<InventoryLotDto>>> SelectLotsForSourceAsync(int productId, decimal requiredQuantity, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<SourceMaterialAvailabilityDto>> CheckSourceAvailabilityAsync(int packagingOrderId, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<SourceMaterialAvailabilityDto>> GetSourceMaterialAvailabilityAsync(int packagingOrderId, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<InventoryLotDto>>> GetAvailableLotsAsync(int productId, int warehouseId, decimal requiredQuantity, CancellationToken cancellationToken = default);
}
