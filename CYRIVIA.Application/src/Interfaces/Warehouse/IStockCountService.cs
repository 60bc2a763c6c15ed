using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Fiziki stok sayım işlemlerini yönetir. Sayım oluşturma, aktifleştirme, fiziki miktarların 
/// girilmesi, düzeltmelerin envantere işlenmesi, geri alınması ve iptalini kapsar.
/// </summary>
public interface IStockCountService
{
/// <summary>
/// Sayım düzeltmelerini (fark fazlası/eksiği) envantere uygular.
/// </summary>
                        global::System.Threading.Tasks.Task<Common.Result<StockCountSyncResult>> ApplyStockCountAdjustmentAsync(int stockCountId, int? adjustedByUserId = null, bool toleranceApproved = false, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Sayımı aktif hale getirir.
/// </summary>
                        global::System.Threading.Tasks.Task<Common.Result<int>> ActivateCountAsync(int stockCountId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Envantere işlenmiş (Posted) bir sayımı geri alır (revert).
/// </summary>
                        global::System.Threading.Tasks.Task<Common.Result> ReversePostedCountAsync(int stockCountId, int? userId = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Belirtilen depo (ve opsiyonel raf) için yeni bir sayım emri oluşturur.
/// İsteğe bağlı olarak sayımı derhal başlatabilir.
/// </summary>
        global::System.Threading.Tasks.Task<Common.Result<int>> CreateCountAsync(
            int warehouseId,
            string? description = null,
            StockCountType countType = StockCountType.Full,
            StockCountMode countMode = StockCountMode.Blind,
            StockCountFreezeMode freezeMode = StockCountFreezeMode.None,
            int? createdByUserId = null,
            bool startImmediately = true,
            StockCountScope countScope = StockCountScope.All,
            int? warehouseLocationId = null,
            global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Sayımı iptal eder.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> CancelCountAsync(int stockCountId, int? userId = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Bir sayım satırı için sayılan miktarı belirler.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<int>> SetCountedQuantityAsync(int stockCountId, int? detailId, int productId, string lotNumber, decimal countedQuantity,
    global::System.DateTime? expiryDate = null, string? countedBy = null, string? entryLabel = null, int? locationId = null,
    global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Sayımı tamamlandı olarak işaretler.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> MarkCompletedAsync(int stockCountId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Var olan sayılan miktara verilen miktarı EKLER veya ÇIKARIR (Delta).
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<decimal>> AddCountedQuantityAsync(int stockCountId, int? detailId, int productId, string lotNumber, decimal delta,
    global::System.DateTime? expiryDate = null, string? countedBy = null, string? entryLabel = null, int? locationId = null,
    global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Tamamlanmış sayımı yeniden açar.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> ReopenCountAsync(int stockCountId, global::System.Threading.CancellationToken cancellationToken = default);
}
}
