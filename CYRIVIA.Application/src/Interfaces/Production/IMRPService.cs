/*
 * Declares the MRP operations: exploding a bill of materials by BOM or by product, computing
 * material requirements, running a full planning pass, and turning its output into planned
 * production orders and purchase requisitions. Every call returns a Result wrapper and accepts a
 * cancellation token.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// MRP (malzeme ihtiyaç planlaması) servisi
/// </summary>
public interface IMRPService
{
    Task<Result<BOMExplosionResult>> ExplodeBOMAsync(int bomId, decimal quantity, int levels = 99, CancellationToken cancellationToken = default);
    Task<Result<BOMExplosionResult>> ExplodeBOMByProductAsync(int productId, decimal quantity, int levels = 99, CancellationToken cancellationToken = default);
    Task<Result<List<MaterialRequirement>>> CalculateMaterialRequirementsAsync(int bomId, decimal quantity, CancellationToken cancellationToken = default);
    Task<Result<MRPResult>> RunMRPAsync(MRPParameters parameters, CancellationToken cancellationToken = default);
    Task<Result<List<DemandForecast>>> GenerateDemandForecastAsync(DateTime startDate, DateTime endDate, int? productId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an MRPResult, and RunMRPAsync is the only method here that returns one, so a planning
    /// run comes before this call.
    /// </summary>
    Task<Result<List<PlannedProductionOrder>>> GeneratePlannedOrdersAsync(MRPResult mrpResult, int userId, CancellationToken cancellationToken = default);
    Task<Result<List<PurchaseRequisition>>> GeneratePurchaseRequisitionsAsync(List<MaterialRequirement> shortages, int userId, CancellationToken cancellationToken = default);
    Task<Result<int?>> GetActiveBOMIdAsync(int productId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload adds a bomType filter, and the signature allows a null bomType.
    /// </summary>
    Task<Result<int?>> GetActiveBOMIdAsync(int productId, string? bomType, CancellationToken cancellationToken = default);
}
