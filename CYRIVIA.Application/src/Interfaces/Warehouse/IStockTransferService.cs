using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;

namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Depolar arası stok transferi (sevk ve kabul) işlemlerini yürüten uygulama servisi sözleşmesi.
/// </summary>
public interface IStockTransferService
{
/// <summary>
/// Yeni bir stok transferi oluşturur.
/// </summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> CreateAsync(CreateStockTransferDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transferi günceller.</summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> UpdateAsync(int id, UpdateStockTransferDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transferi siler.</summary>
global::System.Threading.Tasks.Task<Result> DeleteAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transfer detaylarını getirir.</summary>
global::System.Threading.Tasks.Task<Result<StockTransferDetailDto>> GetByIdAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferleri sayfalayarak listeler.
/// </summary>
global::System.Threading.Tasks.Task<PagedResult<StockTransferListDto>> GetPagedAsync(StockTransferFilterDto filter, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferi onaylar.
/// </summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> ConfirmAsync(int id, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferi sevk eder.
/// </summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> ShipAsync(int id, ShipTransferDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Hedef depoda transferin kabulünü yapar.
/// </summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> ReceiveAsync(int id, ReceiveTransferDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferi belirtilen gerekçeyle iptal eder.
/// </summary>
global::System.Threading.Tasks.Task<Result> CancelAsync(int id, string reason, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transfere kalem ekler.</summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> AddDetailAsync(int transferId, CreateTransferDetailDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transferdeki kalemi günceller.</summary>
global::System.Threading.Tasks.Task<Result<StockTransferDto>> UpdateDetailAsync(int transferId, int detailId, UpdateTransferDetailDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>Transferden kalem siler.</summary>
global::System.Threading.Tasks.Task<Result> RemoveDetailAsync(int transferId, int detailId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Üretim ihtiyacı için depodan malzeme talebi oluşturur.
/// </summary>
        global::System.Threading.Tasks.Task<Result<StockTransferDto>> CreateProductionRequestAsync(CreateStockTransferDto dto, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferin hazırlık aşamasını başlatır.
/// </summary>
        global::System.Threading.Tasks.Task<Result<StockTransferDto>> StartPreparingAsync(int id, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferi sevkiyata hazır olarak işaretler (Prepared).
/// </summary>
        global::System.Threading.Tasks.Task<Result<StockTransferDto>> MarkPreparedAsync(int id, int userId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Ana depo kimliğini (Main Warehouse ID) getirir.
/// </summary>
global::System.Threading.Tasks.Task<Result<int>> GetMainWarehouseIdAsync(global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Yeni bir transfer numarası üretir.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> GenerateTransferNumberAsync(global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Yerel sevk numarası üretir.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> GenerateLocalDispatchNumberAsync(global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Kaynak depodaki ürün için kullanılabilir lotları listeler.
/// </summary>
global::System.Threading.Tasks.Task<Result<global::System.Collections.Generic.IEnumerable<AvailableLotDto>>> GetAvailableLotsAsync(int fromWarehouseId, int productId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transfer istatistiklerini getirir.
/// </summary>
global::System.Threading.Tasks.Task<Result<TransferStatisticsDto>> GetStatisticsAsync(global::System.DateTime? fromDate = null, global::System.DateTime? toDate = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transferin adres bilgisini değerlendirip e-irsaliye kararını döndürür.
/// </summary>
global::System.Threading.Tasks.Task<Result<TransferEDispatchDecision>> EvaluateAddressAsync(int transferId, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transfer için e-irsaliye (e-dispatch) kararını uygular.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> ApplyTransferDecisionAsync(int transferId, bool requiresEDispatch, string? vehiclePlate = null, string? driverName = null, string? driverTcNo = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transfer için araç ve şoför bilgileriyle e-irsaliye üretir.
/// </summary>
global::System.Threading.Tasks.Task<Result> GenerateTransferEDispatchAsync(int transferId, string vehiclePlate, string driverName, string? driverTcNo = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Transfer e-irsaliyesinin ön izlemesini hazırlar.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> BuildTransferEDispatchPreviewAsync(int transferId, string? vehiclePlate = null, string? driverName = null, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Gelen e-irsaliye (UUID) ile kendi transferinin kabulünü yapar.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> ReceiveInboundSelfTransferAsync(string eDispatchUuid, string despatchNumber, string receivedByName, int userId, global::System.Threading.CancellationToken cancellationToken = default);
}
}
