using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// FEFO (First Expire First Out) Lot seçim servisi interface.
/// Sipariş ve sevk irsaliyelerinde FEFO ve FIFO sırasına göre
/// lot seçilmesini yönetir.
/// </summary>
public interface IFefoLotSelectionService
{
    /// <summary>
    /// Ürün için FEFO sırasına göre lot seçer
    /// </summary>
    /// <param name="productId">Ürün ID</param>
    /// <param name="warehouseId">Depo ID</param>
    /// <param name="requiredQuantity">Gerekli miktar</param>
    /// <param name="cancellationToken">İptal tokeni</param>
    /// <returns>FEFO sırasına göre lot atamaları</returns>
    Task<Result<List<LotAllocationDto>>> SelectLotsAsync(
        int productId,
        int warehouseId,
        decimal requiredQuantity,
        CancellationToken cancellationToken = default,
        int? excludeSalesOrderId = null);

    /// <summary>
    /// Ürün için FEFO sırasına göre lot seçer (filtre ile)
    /// </summary>
    Task<Result<List<LotAllocationDto>>> SelectLotsAsync(
        LotSelectionFilterDto filter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ürün için kullanılabilir lotları getirir
    /// </summary>
    /// <param name="productId">Ürün ID</param>
    /// <param name="warehouseId">Depo ID</param>
    /// <param name="cancellationToken">İptal tokeni</param>
    /// <param name="strategy">Sıralama stratejisi (FEFO veya FIFO)</param>
    Task<Result<List<LotAllocationDto>>> GetAvailableLotsAsync(
        int productId,
        int warehouseId,
        CancellationToken cancellationToken = default,
        LotSelectionStrategy strategy = LotSelectionStrategy.FEFO);

    /// <summary>
    /// Lot'un kullanılabilir miktarını hesaplar
    /// </summary>
    Task<Result<decimal>> GetLotAvailableQuantityAsync(
        int lotId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Yakın zamanda son kullanma tarihi dolacak lotları getirir
    /// </summary>
    /// <param name="productId">Ürün ID (opsiyonel)</param>
    /// <param name="warehouseId">Depo ID (opsiyonel)</param>
    /// <param name="daysThreshold">Gün eşiği (varsayılan 30)</param>
    /// <param name="cancellationToken">İptal tokeni</param>
    Task<Result<List<LotAllocationDto>>> GetExpiringSoonLotsAsync(
        int? productId = null,
        int? warehouseId = null,
        int daysThreshold = 30,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Son kullanma tarihi geçmiş lotları getirir
    /// </summary>
    /// <param name="productId">Ürün ID (opsiyonel)</param>
    /// <param name="warehouseId">Depo ID (opsiyonel)</param>
    /// <param name="cancellationToken">İptal tokeni</param>
    Task<Result<List<LotAllocationDto>>> GetExpiredLotsAsync(
        int? productId = null,
        int? warehouseId = null,
        CancellationToken cancellationToken = default);
}
