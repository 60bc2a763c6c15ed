using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış siparişi satırları için stok görünürlüğü.
/// </summary>
public interface ISalesStockVisibilityService
{
    /// <summary>
    /// Batch form of the lookup. The optional hedefBirimIds map is keyed by product id, and the
    /// target unit can be chosen per product. The warehouse is optional.
    /// </summary>
    Task<Result<List<SatisStokDurumu>>> DurumGetirAsync(
        IReadOnlyCollection<int> productIds,
        IReadOnlyDictionary<int, int>? hedefBirimIds = null,
        int? warehouseId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Tek ürün varyantı.
    /// </summary>
    Task<Result<SatisStokDurumu>> DurumGetirAsync(
        int productId,
        int? hedefBirimId = null,
        int? warehouseId = null,
        CancellationToken ct = default);
}
