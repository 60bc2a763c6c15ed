using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Sevk irsaliyesi servisi interface
/// </summary>
public interface IDeliveryNoteService
{
    /// <summary>
    /// Sevk irsaliyesi detayını getir
    /// </summary>
    Task<Result<DeliveryNoteDto>> GetDeliveryNoteByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// İrsaliye listesi getir (filtreleme ile)
    /// </summary>
    Task<PagedResult<DeliveryNoteDto>> GetDeliveryNotesAsync(DeliveryNoteFilterDto filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Belirli bir siparişe ait irsaliyeleri getir
    /// </summary>
    Task<Result<List<DeliveryNoteDto>>> GetDeliveryNotesByOrderIdAsync(int orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Yeni sevk irsaliyesi oluştur
    /// </summary>
    Task<Result<DeliveryNoteDto>> CreateDeliveryNoteAsync(CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesi güncelle
    /// </summary>
    Task<Result<DeliveryNoteDto>> UpdateDeliveryNoteAsync(int id, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Taslaktaki irsaliye satırlarının miktarlarını düzenle. <paramref name="yeniMiktarlar"/>,
    /// satır Id'sine göre yeni miktarı taşır.
    /// </summary>
    Task<Result<bool>> UpdateDraftLineQuantitiesAsync(
        int deliveryNoteId,
        Dictionary<int, decimal> yeniMiktarlar,
        int? userId,
        string userName,
        CancellationToken ct = default);

    /// <summary>
    /// Siparişten sevk irsaliyesi oluştur
    /// </summary>
    Task<Result<DeliveryNoteDto>> CreateDeliveryNoteFromOrderAsync(int orderId, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Birden çok siparişten sevk irsaliyesi oluştur
    /// </summary>
    Task<Result<DeliveryNoteDto>> CreateDeliveryNoteFromOrdersAsync(List<int> orderIds, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesini onayla
    /// </summary>
    Task<Result> ConfirmDeliveryAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesini teslim edildi olarak işaretle
    /// </summary>
    Task<Result> MarkAsDeliveredAsync(int deliveryNoteId, string? receiverName = null, string? proofOfDelivery = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesi nakliye bilgilerini güncelle
    /// </summary>
    Task<Result> UpdateShippingInfoAsync(int deliveryNoteId, DeliveryNoteShippingDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesini iptal et
    /// </summary>
    /// <param name="cancellationReason">İptal nedeni (opsiyonel)</param>
    /// <param name="adminOverride">Yönetici override</param>
    Task<Result> CancelDeliveryNoteAsync(int id, string? cancellationReason = null, bool adminOverride = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesini sil
    /// </summary>
    /// <param name="adminOverride">Yönetici override</param>
    Task<Result> DeleteDeliveryNoteAsync(int id, bool adminOverride = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ürün için mevcut lotları getir
    /// </summary>
    /// <param name="excludeSalesOrderId">Hariç tutulacak satış siparişi (opsiyonel)</param>
    Task<Result<List<LotAllocationDto>>> GetAvailableLotsForProductAsync(int productId, int warehouseId, decimal requiredQuantity, CancellationToken cancellationToken = default, int? excludeSalesOrderId = null);

    /// <summary>
    /// Lotları sevk irsaliyesine ata
    /// </summary>
    Task<Result> AllocateLotsToDeliveryAsync(int deliveryNoteId, List<LotAllocationDto> allocations, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-İrsaliye oluştur
    /// </summary>
    Task<Result> GenerateEDispatchAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-İrsaliye durumu sorgula
    /// </summary>
    Task<Result<string>> CheckEDispatchStatusAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-İrsaliye PDF'ini al
    /// </summary>
    Task<Result<byte[]>> GetEDispatchPdfAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-İrsaliyeyi ekranda görüntüle
    /// </summary>
    Task<Result<string>> GetEDispatchViewAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-İrsaliye UBL XML üret
    /// </summary>
    Task<Result<string>> BuildEDispatchUblAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesi numarası oluştur
    /// </summary>
    Task<Result<string>> GenerateDeliveryNoteNumberAsync(CancellationToken cancellationToken = default);
}
