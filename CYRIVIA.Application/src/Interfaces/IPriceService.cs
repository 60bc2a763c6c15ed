using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Satış fiyatı çözümleme: müşterinin fiyat listesi → müşteriye özel liste → varsayılan satış
/// listesi → ürünün liste fiyatı. Miktar kademeleri (MinQuantity/MaxQuantity) dikkate alınır.
/// </summary>
public interface IPriceService
{
    /// <summary>Müşteri + ürün + miktar için KDV hariç birim fiyat, vergi ve fiyatın kaynağı.</summary>
    Task<Result<SalesPriceResult>> GetSalesPriceAsync(int customerId, int productId, decimal quantity, CancellationToken ct = default);

    /// <summary>Müşteri + ürün + miktar için KDV hariç birim fiyat.</summary>
    Task<Result<decimal>> GetProductPriceAsync(int customerId, int productId, decimal quantity, CancellationToken ct = default);

    /// <summary>Birden çok ürün için (miktar 1) müşteri fiyatları; fiyatı bulunamayan ürün sözlükte yer almaz.</summary>
    Task<Dictionary<int, decimal>> GetSalesPricesAsync(int customerId, List<int> productIds, CancellationToken ct = default);

    /// <summary>Müşteriden bağımsız taban fiyat: varsayılan satış listesi, yoksa ürünün liste fiyatı.</summary>
    Task<Result<decimal>> GetBasePriceAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// Düzenlenen siparişin satırı için güncel birim fiyat (miktar 1). Fiyat bulunamazsa ürünün
    /// liste fiyatı, o da yoksa 0.
    /// </summary>
    Task<decimal> GetGuncelBirimFiyatAsync(Product product, string? genelMudur, string? finansSorumlusu,
        SatirFiyatKapsami kapsam, int customerId, int? branchId, CancellationToken ct = default);
}

/// <summary>Satır fiyatının okunduğu kapsam.</summary>
public enum SatirFiyatKapsami
{
    /// <summary>Müşterinin fiyat listesi üzerinden (dolaylı) fiyat.</summary>
    Endirect
}

/// <summary>Çözümlenen satış fiyatı.</summary>
public sealed class SalesPriceResult
{
    public decimal UnitPrice { get; init; }
    public decimal TaxRate { get; init; }
    public int? TaxId { get; init; }
    public string PriceSource { get; init; } = string.Empty;
    public int? PriceListId { get; init; }
}
