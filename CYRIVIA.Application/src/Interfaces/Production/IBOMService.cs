using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// BOM (Bill of Materials) service interface
/// </summary>
public interface IBOMService
{
    #region Query Methods

    /// <summary>
    /// Gets a BOM by ID with all details
    /// </summary>
    Task<Result<BOMDto>> GetBOMByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets BOMs for a specific product
    /// </summary>
    Task<Result<IEnumerable<BOMDto>>> GetBOMsByProductAsync(int productId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets paginated BOMs with filtering
    /// </summary>
    Task<Result<PagedResult<BOMDto>>> GetBOMsAsync(BOMFilterDto filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the active BOM for a product, optionally as of a given date
    /// </summary>
    Task<Result<BOMDto>> GetActiveBOMForProductAsync(int productId, DateTime? asOfDate = null, CancellationToken cancellationToken = default);

    #endregion

    #region Command Methods

    /// <summary>
    /// Creates a new BOM with details
    /// </summary>
    Task<Result<BOMDto>> CreateBOMAsync(CreateBOMDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing BOM
    /// </summary>
    Task<Result> UpdateBOMAsync(int id, UpdateBOMDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a BOM
    /// </summary>
    Task<Result> DeleteBOMAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a BOM to create a new version
    /// </summary>
    Task<Result<BOMDto>> CopyBOMAsync(int bomId, string newVersion, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a BOM for completeness
    /// </summary>
    Task<Result<bool>> ValidateBOMAsync(int bomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculates estimated cost of a BOM
    /// </summary>
    Task<Result<decimal>> CalculateBOMCostAsync(int bomId, CancellationToken cancellationToken = default);

    #endregion

    #region BOM Detail Methods

    /// <summary>
    /// Adds a component to a BOM
    /// </summary>
    Task<Result<BOMDetailDto>> AddBOMDetailAsync(int bomId, CreateBOMDetailDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a BOM detail
    /// </summary>
    Task<Result> UpdateBOMDetailAsync(int bomId, int detailId, CreateBOMDetailDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a BOM detail
    /// </summary>
    Task<Result> DeleteBOMDetailAsync(int bomId, int detailId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all components of a BOM with exploded structure
    /// </summary>
    Task<Result<IEnumerable<BOMDetailDto>>> GetExplodedBOMAsync(int bomId, decimal quantity = 1, CancellationToken cancellationToken = default);

    #endregion
}
