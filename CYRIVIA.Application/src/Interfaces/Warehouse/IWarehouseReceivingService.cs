using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;

namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Warehouse receiving and quality control service interface.
/// </summary>
public interface IWarehouseReceivingService
{
/// <summary>
/// Retrieves a list of pending incoming handoffs.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<global::System.Collections.Generic.IEnumerable<HandoffDto>>> GetPendingHandoffsAsync(int? warehouseId = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Creates a handoff request from a production batch.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> CreateHandoffFromBatchAsync(int batchId, int targetWarehouseId, int handedOverBy, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Creates a handoff request from a packaging order line.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> CreateHandoffFromPackagingAsync(int packagingOrderLineId, int targetWarehouseId, int handedOverBy, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Suggests a location to store an incoming product.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<LocationSuggestionDto>> SuggestLocationAsync(int warehouseId, int productId, decimal quantity, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Accepts a handoff.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> AcceptHandoffAsync(int handoffId, AcceptHandoffRequest request, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Rejects a handoff with reason.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> RejectHandoffAsync(int handoffId, string reason, int rejectedBy, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Resubmits a rejected handoff for another receiving attempt.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> ResubmitHandoffAsync(int handoffId, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Confirms receiving and creates an inventory lot at the given location.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<CYRIVIA.Application.DTOs.InventoryLotDto>> ConfirmAndCreateInventoryAsync(int handoffId, int locationId, int confirmedBy, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Sends a handoff to quality check.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<int>> SendToQualityCheckAsync(int handoffId, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Approves a handoff for quality with notes.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> ApproveHandoffQualityAsync(int handoffId, int checkedBy, string notes, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Returns a handoff by Id.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<HandoffDto>> GetHandoffByIdAsync(int handoffId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Generates a handoff number.
/// </summary>
global::System.Threading.Tasks.Task<string> GenerateHandoffNumberAsync(global::System.Threading.CancellationToken cancellationToken = default);
}
}
