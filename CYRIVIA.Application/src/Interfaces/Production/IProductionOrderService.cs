/*
 * Declares production order management: lookups by id, number, product, line or filter, creation
 * and update, lifecycle transitions, batches, duplication and material requirement calculation.
 * Reads and writes alike return a Result, and paged listing is returned through PagedResult.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Üretim emirleri servisi
/// </summary>
public interface IProductionOrderService
{
    Task<Result<ProductionOrderDto>> GetOrderByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Result<ProductionOrderDto>> GetOrderByNumberAsync(string orderNumber, CancellationToken cancellationToken = default);
    Task<Result<PagedResult<ProductionOrderDto>>> GetOrdersAsync(ProductionOrderFilterDto filter, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<ProductionOrderDto>>> GetOrdersByProductAsync(int productId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<ProductionOrderDto>>> GetActiveOrdersByLineAsync(int productionLineId, CancellationToken cancellationToken = default);
    Task<Result<ProductionOrderDto>> CreateOrderAsync(CreateProductionOrderDto dto, CancellationToken cancellationToken = default);
    Task<Result> UpdateOrderAsync(int id, UpdateProductionOrderDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Release, start, complete and cancel each have their own method, while ChangeOrderStatusAsync
    /// accepts any ProductionStatus plus optional notes.
    /// </summary>
    Task<Result> ReleaseOrderAsync(int id, CancellationToken cancellationToken = default);
    Task<Result> StartOrderAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// actualQuantity is optional, so a caller may complete an order without supplying a produced
    /// quantity.
    /// </summary>
    Task<Result> CompleteOrderAsync(int id, decimal? actualQuantity = null, CancellationToken cancellationToken = default);
    Task<Result> CancelOrderAsync(int id, string? cancellationReason = null, CancellationToken cancellationToken = default);
    Task<Result> ChangeOrderStatusAsync(int id, ProductionStatus newStatus, string? notes = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the number inside a Result, so callers check for success before reading it.
    /// </summary>
    Task<Result<string>> GenerateOrderNumberAsync(CancellationToken cancellationToken = default);
    Task<Result<ProductionBatchDto>> AddBatchAsync(int orderId, CreateProductionBatchDto dto, CancellationToken cancellationToken = default);
    Task<Result<ProductionOrderDto>> DuplicateOrderAsync(int orderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Works from an existing order id and returns MaterialRequirementDto items. IMRPService
    /// instead works from a BOM id and a quantity.
    /// </summary>
    Task<Result<IEnumerable<MaterialRequirementDto>>> CalculateMaterialRequirementsAsync(int orderId, CancellationToken cancellationToken = default);
}
