using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Ürün soy ağacı: bir reçetenin ürününden geriye (bileşenler, reçeteler boyunca) ve ileriye
/// (ürünü bileşen olarak kullanan reçeteler) çok seviyeli çizge.
/// </summary>
public interface IProductLineageService
{
    Task<Result<ProductLineageGraph>> GetLineageAsync(int bomId, LineageOptions? options = null, CancellationToken cancellationToken = default);
}
