/*
 * Declares the packaging order workflow. An order is created from a bill of materials or manually,
 * each returning an int in a Result, and is then released, started or cancelled by id.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Paketleme emirleri servisi
/// </summary>
public interface IPackagingOrderService
{
    Task<Result<int>> CreateFromBomAsync(CreatePackagingOrderFromBomDto dto, CancellationToken cancellationToken = default);
    Task<Result<int>> CreateManualAsync(CreatePackagingOrderManualDto dto, CancellationToken cancellationToken = default);
    Task<Result> ReleaseAsync(int id, CancellationToken cancellationToken = default);
    Task<Result> StartAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// reason defaults to an empty string rather than null.
    /// </summary>
    Task<Result> CancelAsync(int id, string reason = "", CancellationToken cancellationToken = default);
}
