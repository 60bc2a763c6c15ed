using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Müşteri iskonto servisi interface
/// </summary>
public interface ICustomerDiscountService
{
    /// <summary>
    /// İskonto hesapla
    /// </summary>
    Task<Result<AppliedDiscountDto>> CalculateDiscountAsync(
        int customerId,
        int productId,
        decimal listPrice,
        decimal quantity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Müşterinin tüm iskonto satırlarını getir
    /// </summary>
    Task<Result<List<CustomerDiscountDto>>> GetCustomerDiscountsAsync(
        int customerId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ürün hariç mi kontrol et
    /// </summary>
    Task<Result<bool>> IsProductExcludedAsync(
        int customerId,
        int productId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Yeni iskonto satırı oluştur
    /// </summary>
    Task<Result<CustomerDiscountDto>> CreateDiscountAsync(
        CreateCustomerDiscountDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// İskonto satırı güncelle
    /// </summary>
    Task<Result<CustomerDiscountDto>> UpdateDiscountAsync(
        int id,
        UpdateCustomerDiscountDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// İskonto satırı sil
    /// </summary>
    Task<Result> DeleteDiscountAsync(
        int id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ürün hariç ekle
    /// </summary>
    Task<Result> AddExclusionAsync(
        int customerId,
        int productId,
        string? reason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ürün hariç kaldır
    /// </summary>
    Task<Result> RemoveExclusionAsync(
        int customerId,
        int productId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Müşterinin hariç ürünlerini getir
    /// </summary>
    Task<Result<List<CustomerDiscountExclusionDto>>> GetCustomerExclusionsAsync(
        int customerId,
        CancellationToken cancellationToken = default);
}
