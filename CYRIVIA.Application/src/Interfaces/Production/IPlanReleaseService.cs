using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Üretim planının serbest bırakılması: plan satırlarından üretim ve paketleme emirleri açılır.
/// </summary>
public interface IPlanReleaseService
{
    /// <summary>
    /// Planın emri olmayan satırları için emir açar; emri zaten olan satırlar atlanır.
    /// onlyConfirmed true ise yalnız onaylanmış satırlar işlenir.
    /// </summary>
    Task<Result<PlanReleaseResultDto>> ReleasePlanAsync(int planId, bool onlyConfirmed, CancellationToken cancellationToken = default);
}
