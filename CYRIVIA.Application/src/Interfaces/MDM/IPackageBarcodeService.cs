using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// GS1 İş Kuralı: paketleme barkod servisi — ambalaj barkodunun atanması, önizlenmesi ve
/// eski ürün kolonlarına yansıtılması için ortak port.
/// </summary>
public interface IPackageBarcodeService
{
    /// <summary>
    /// Ambalaj tanımının barkodunu sağlar (gerekirse üretir).
    /// </summary>
    /// <param name="packageDefinitionId">MDM_PackageDefinition.Id</param>
    /// <param name="overwrite">true ise mevcut barkodun üzerine yazılır</param>
    Task<PackageBarcodeSonuc> EnsureBarcodeAsync(int packageDefinitionId, bool overwrite = false, CancellationToken ct = default);

    /// <summary>
    /// Yazma YOK — verilen ürün ve ambalaj birim kodu için oluşacak barkodun önizlemesini okur.
    /// </summary>
    /// <param name="productId">Ürün ID (MDM_Product.Id)</param>
    /// <param name="packageTypeUnitCode">İstenen ambalaj birim kodu</param>
    /// <param name="ayriBarkod">true ise ambalaj için ayrı barkod istenir</param>
    Task<PackageBarcodeOnizleme> PeekAsync(int productId, string packageTypeUnitCode, bool ayriBarkod, CancellationToken ct = default);

    /// <summary>
    /// Verilen barkodu ambalaj tanımına elle bağlar.
    /// </summary>
    Task<PackageBarcodeSonuc> AttachManualAsync(int packageDefinitionId, string barkod, CancellationToken ct = default);

    /// <summary>
    /// Ayna/gölge — ESKİ MDM_Product barkod kolonlarını ambalaj tanımından doldurur.
    /// </summary>
    /// <returns>Güncellenen ürün satır sayısı</returns>
    Task<int> MirrorToLegacyAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// Toplu — ürünün tüm ambalaj tanımları için barkod sağlar.
    /// </summary>
    Task<PackageBarcodeTopluSonuc> EnsureAllForProductAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// Sonuç ürünü öneri taraması — tüm ürünler taranır (productId verilirse yalnızca o ürün);
    /// <paramref name="kuruCalisma"/>=true (varsayılan) yalnız rapor, DB'ye yazılmaz.
    /// </summary>
    Task<SonucUrunuOneriRaporu> SuggestResultProductsAsync(bool kuruCalisma = true, int? productId = null, CancellationToken ct = default);
}
