using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Üretim emrinin tamamlanması: üretilen miktar için parti açılır, reçeteye göre hammadde
/// tüketilir, mamul lotu oluşturulur ve emir kapanır.
/// </summary>
public interface IProductionCompletionService
{
    Task<Result<ProductionCompletionResultDto>> CompleteOrderAsync(int productionOrderId, decimal producedQuantity, int sourceWarehouseId, int targetLocationId, CancellationToken cancellationToken = default);
}
