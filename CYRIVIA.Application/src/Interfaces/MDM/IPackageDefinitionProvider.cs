using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// MDM ambalaj tanımı okuma portu.
/// </summary>
public interface IPackageDefinitionProvider
{
    /// <summary>Verilen ürünlerin aktif ambalaj tanımlarını okur.</summary>
    Task<List<PackageDefinitionDto>> GetActiveDefinitionsAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default);
}
