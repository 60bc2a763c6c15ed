using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış siparişinde sevkiyat adresi/şube seçimi ve düzenlemesi.
/// </summary>
public interface ISalesOrderShippingEditService
{
    /// <summary>
    /// Birden çok sipariş için toplu sevk kilidi sorgusu.
    /// </summary>
    Task<Result<Dictionary<int, SiparisSevkKilidiDto>>> SevkKilitleriAsync(
        IReadOnlyCollection<int> orderIds, CancellationToken ct = default);

    /// <summary>
    /// Siparişin sevk kilidi durumunu getirir.
    /// </summary>
    Task<Result<SiparisSevkKilidiDto>> SevkKilidiAsync(int orderId, CancellationToken ct = default);

    /// <summary>
    /// Müşterinin (varsa yalnız bu şubenin) sevkiyat adreslerini getirir.
    /// </summary>
    Task<Result<List<SevkAdresiSecenekDto>>> MusteriSevkAdresleriAsync(
        int customerId, int? customerBranchId = null, CancellationToken ct = default);

    /// <summary>Siparişin sevkiyat adresini günceller.</summary>
    Task<Result> SiparisSevkAdresiGuncelleAsync(
        int orderId, int shippingAddressId, int? userId, string userName,
        CancellationToken ct = default);

    /// <summary>
    /// Müşterinin tüm şubelerini getirir.
    /// </summary>
    Task<Result<List<SiparisSubeSecenekDto>>> MusteriSubeleriAsync(
        int customerId, CancellationToken ct = default);

    /// <summary>
    /// Siparişin şubesini ve sevkiyat adresini günceller.
    /// </summary>
    Task<Result<SiparisSubeGuncelleSonucDto>> SiparisSubesiGuncelleAsync(
        int orderId, int? customerBranchId, int? shippingAddressId,
        int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Siparişin sevkiyat adresi içeriğini getirir.
    /// </summary>
    Task<Result<SevkAdresiIcerikDto>> SevkAdresiIcerigiAsync(
        int orderId, CancellationToken ct = default);

    /// <summary>
    /// Sevkiyat adresi içeriğini günceller.
    /// </summary>
    Task<Result<SevkAdresiIcerikGuncelleSonucDto>> SevkAdresiIcerigiGuncelleAsync(
        int orderId, int addressId, SevkAdresiIcerikGuncelleDto icerik,
        int? userId, string userName, CancellationToken ct = default);
}
