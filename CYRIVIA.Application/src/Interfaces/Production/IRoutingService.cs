/*
 * Declares routing management: lookups and paged filtering, plus create, update, delete, status
 * changes and version copies of a routing. It also covers lead time estimates and editing the
 * routing's ordered list of operations.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Üretim rotaları (routing) ve operasyonları servisi
/// </summary>
public interface IRoutingService
{
    Task<Result<RoutingDto>> GetRoutingByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Result<RoutingDto>> GetRoutingByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<RoutingDto>>> GetRoutingsByProductAsync(int productId, CancellationToken cancellationToken = default);
    /// <summary>
    /// asOfDate is optional and lets callers ask which routing applies on a given date.
    /// </summary>
    Task<Result<RoutingDto>> GetActiveRoutingForProductAsync(int productId, DateTime? asOfDate = null, CancellationToken cancellationToken = default);
    Task<Result<PagedResult<RoutingDto>>> GetRoutingsAsync(RoutingFilterDto filter, CancellationToken cancellationToken = default);
    Task<Result<RoutingDto>> CreateRoutingAsync(CreateRoutingDto dto, CancellationToken cancellationToken = default);
    Task<Result> UpdateRoutingAsync(int id, UpdateRoutingDto dto, CancellationToken cancellationToken = default);
    Task<Result> DeleteRoutingAsync(int id, CancellationToken cancellationToken = default);
    Task<Result> ChangeRoutingStatusAsync(int id, RoutingStatus newStatus, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the source routing id and a version label for the copy, and returns a RoutingDto.
    /// </summary>
    Task<Result<RoutingDto>> CopyRoutingAsync(int routingId, string newVersion, CancellationToken cancellationToken = default);
    /// <summary>
    /// quantity defaults to 1, so omitting it asks for the estimate for a single unit.
    /// </summary>
    Task<Result<RoutingTimeEstimateDto>> CalculateLeadTimeAsync(int routingId, decimal quantity = 1, CancellationToken cancellationToken = default);
    Task<Result<RoutingOperationDto>> AddOperationAsync(int routingId, CreateRoutingOperationDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Update reuses CreateRoutingOperationDto, and both update and delete take the routing id
    /// together with the operation id.
    /// </summary>
    Task<Result> UpdateOperationAsync(int routingId, int operationId, CreateRoutingOperationDto dto, CancellationToken cancellationToken = default);
    Task<Result> DeleteOperationAsync(int routingId, int operationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the operation ids as a list, and the list's order is the only ordering input the
    /// method receives.
    /// </summary>
    Task<Result> ReorderOperationsAsync(int routingId, List<int> operationIds, CancellationToken cancellationToken = default);
}
