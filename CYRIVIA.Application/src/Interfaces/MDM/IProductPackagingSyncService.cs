using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// MDM "Ürün Kartı" (products) üzerinde, paket-bilgi tablolarının
/// senkronizasyonu.
/// </summary>
public interface IProductPackagingSyncService
{
    // ─────────────────────────────────────────────────────────────
    // OTOMATİK SENKRONİZASYON
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Ürünün paket bilgilerine bakarak products tablosundaki
    /// denormalize paket alanlarını tekrar hesaplar.
    /// </summary>
    Task<PackagingSyncResult> SyncLegacyFieldsAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// Yinelenmiş bir ürün kaydı için, kaynak ürünün paket bilgilerini
    /// hedef ürüne kopyalar.
    /// </summary>
    Task DuplicateProductChildrenAsync(int sourceProductId, int newProductId, CancellationToken ct = default);

    // ─────────────────────────────────────────────────────────────
    // YÖNETİM SORGULARI / MANUEL GÜNCELLEMELER
    // ─────────────────────────────────────────────────────────────
    Task<Result<List<UrunPaketBilgisiDto>>> UrunPaketBilgileriAsync(IReadOnlyCollection<int> productIds, CancellationToken ct = default);
    /// <summary>
    /// Updates pallet data from the given list and returns success or failure but no data. userId
    /// may be null, while userName is a non-nullable string, so callers without a numeric user id
    /// still pass a name.
    /// </summary>
    Task<Result> UrunPaletBilgisiGuncelleAsync(IReadOnlyList<UrunPaletGuncellemeDto> guncellemeler, int? userId, string userName, CancellationToken ct = default);
}
