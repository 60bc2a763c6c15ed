/*
 * Declares the stock side of production: checking material availability for an order, choosing
 * lots to consume, recording consumption, creating the finished-goods lot for a batch, and
 * completing a batch against a source warehouse and a target location.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.DTOs;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Üretimde hammadde tüketimi ve mamul lotu stok servisi
/// </summary>
public interface IProductionStockService
{
    Task<Result<InventoryLotDto>> CreateProductionLotAsync(int batchId, int warehouseLocationId, CancellationToken cancellationToken = default);
    Task<Result<bool>> RecordConsumptionAsync(ProductionConsumptionDto consumption, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<InventoryLotDto>>> SelectLotsForConsumptionAsync(int productId, decimal requiredQuantity, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<MaterialAvailabilityDto>>> CheckMaterialAvailabilityAsync(int productionOrderId, int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<ProductionConsumptionDto>>> AutoConsumeForBatchAsync(int batchId, int warehouseId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Has the same parameters and result type as AutoConsumeForBatchAsync. Its output can
    /// therefore be edited and passed as adjustedConsumptions to CompleteBatchWithInventoryAsync.
    /// </summary>
    Task<Result<IEnumerable<ProductionConsumptionDto>>> PreviewConsumptionForBatchAsync(int batchId, int warehouseId, CancellationToken cancellationToken = default);
    /// <summary>
    /// adjustedConsumptions is optional and may be null.
    /// </summary>
    Task<Result<ProductionCompletionResultDto>> CompleteBatchWithInventoryAsync(int batchId, int sourceWarehouseId, int targetLocationId, IReadOnlyList<ProductionConsumptionDto>? adjustedConsumptions = null, CancellationToken cancellationToken = default);
}
