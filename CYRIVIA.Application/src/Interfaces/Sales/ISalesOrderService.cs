using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış siparişi servisi interface
/// </summary>
public interface ISalesOrderService
{
    /// <summary>
    /// Sipariş detayını getir
    /// </summary>
    Task<Result<SalesOrderDto>> GetOrderByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş listesi getir (filtreleme ile)
    /// </summary>
    Task<PagedResult<SalesOrderDto>> GetOrdersAsync(OrderFilterDto filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Yeni sipariş oluştur
    /// </summary>
    Task<Result<SalesOrderDto>> CreateOrderAsync(CreateSalesOrderDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş güncelle
    /// </summary>
    Task<Result<SalesOrderDto>> UpdateOrderAsync(int id, UpdateSalesOrderDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişi onayla
    /// </summary>
    Task<Result> ConfirmOrderAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişi kullanıcı bilgisiyle onayla (krediOverride ile kredi kontrolü aşılabilir)
    /// </summary>
    Task<Result> ConfirmOrderAsync(int id, int? userId, bool krediOverride = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişi iptal et
    /// </summary>
    Task<Result> CancelOrderAsync(int id, string? cancellationReason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş kalemi ekle
    /// </summary>
    Task<Result> AddOrderLineAsync(int orderId, CreateSalesOrderDetailDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş kalemi güncelle
    /// </summary>
    Task<Result> UpdateOrderLineAsync(int orderId, int lineId, UpdateSalesOrderDetailDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş kalemi sil
    /// </summary>
    Task<Result> RemoveOrderLineAsync(int orderId, int lineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş toplam tutarını hesapla
    /// </summary>
    Task<Result<decimal>> CalculateOrderTotalAsync(int orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş numarası oluştur
    /// </summary>
    Task<Result<string>> GenerateOrderNumberAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişi çoğalt (Duplicate)
    /// </summary>
    Task<Result<SalesOrderDto>> DuplicateOrderAsync(int orderId, int? targetCustomerId = null, int? targetBranchId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Müşterinin aktif siparişlerini getir
    /// </summary>
    Task<Result<List<SalesOrderDto>>> GetCustomerActiveOrdersAsync(int customerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sipariş satırları için fiyat önizlemesi. Sipariş kaydı yapılmaz.
    /// </summary>
    Task<Result<List<SatirFiyatOnizlemeSonucu>>> FiyatOnizleAsync(
        int customerId, IReadOnlyList<SatirFiyatOnizlemeIstegi> satirlar,
        CancellationToken cancellationToken = default);
}
