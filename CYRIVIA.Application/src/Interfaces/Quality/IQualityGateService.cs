/*
 * Declares the quality gate: creating inspection orders from a handoff or a production batch, then
 * starting and completing them and recording their parameter values. It also approves, rejects or
 * quarantines lots and provides pending, overdue and dashboard views.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Quality;

namespace CYRIVIA.Application.Interfaces.Quality;

/// <summary>
/// Kalite kapısı: muayene emirleri ve lotların onay, red ve karantinası
/// </summary>
public interface IQualityGateService
{
    Task<Result<int>> CreateInspectionOrderAsync(int handoffId, int userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both creation methods take the acting user id and return an int in a Result.
    /// </summary>
    Task<Result<int>> CreateInspectionFromBatchAsync(int batchId, int userId, CancellationToken cancellationToken = default);
    Task<Result> StartInspectionAsync(int inspectionOrderId, int inspectorId, CancellationToken cancellationToken = default);
    Task<Result> CompleteInspectionAsync(int inspectionOrderId, CompleteInspectionRequest request, CancellationToken cancellationToken = default);
    Task<Result> ApproveInventoryAsync(int lotId, int userId, CancellationToken cancellationToken = default);
    Task<Result> RejectInventoryAsync(int lotId, string reason, int userId, CancellationToken cancellationToken = default);
    Task<Result> QuarantineInventoryAsync(int lotId, string reason, int userId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<PendingInspectionDto>>> GetPendingInspectionsAsync(int? warehouseId = null, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<PendingInspectionDto>>> GetOverdueInspectionsAsync(CancellationToken cancellationToken = default);
    Task<Result<QualityDashboardDto>> GetDashboardDataAsync(int? warehouseId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bare bool rather than a Result, unlike the rest of this interface.
    /// </summary>
    Task<bool> IsQualityCheckRequiredAsync(int productId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Values are keyed by detail id, and each entry may be null, as the value type allows.
    /// </summary>
    Task<Result> SaveParameterValuesAsync(int inspectionOrderId, IReadOnlyDictionary<int, decimal?> valuesByDetailId, int userId, CancellationToken cancellationToken = default);
}
