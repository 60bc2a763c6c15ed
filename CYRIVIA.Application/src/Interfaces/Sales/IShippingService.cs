using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Sales
{
/// <summary>
/// İrsaliye, sevkiyat ve teslimat yönetimini sağlayan uygulama hizmeti.
/// Sevkiyat oluşturma, şoför atama, teslimat takibi ve sevkiyat durumu yönetimi işlemlerini içerir.
/// </summary>
public interface IShippingService
{
/// <summary>
/// Yeni bir sevkiyat kaydı oluşturur.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<int>> CreateShipmentAsync(ShipmentDto shipment, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Mevcut bir sevkiyatın bilgilerini günceller.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> UpdateShipmentAsync(ShipmentDto shipment, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Mevcut bir sevkiyata irsaliyeyi atar.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> AddDeliveryNoteToShipmentAsync(int shipmentId, int deliveryNoteId, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Sevkiyatı belirtilen şoförle başlatır.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> StartShipmentAsync(int shipmentId, int driverId, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Teslimat işlemini tamamlar ve kaydeder.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result> CompleteDeliveryAsync(CompleteDeliveryDto delivery, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Teslimat iadesini sevkiyat üzerinde kayıt altına alır.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<int>> RecordReturnAsync(DeliveryReturnDto returnInfo, int userId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Bugünün sevkiyatlarını özet olarak listeler.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<global::System.Collections.Generic.List<ShipmentSummaryDto>>> GetTodaysShipmentsAsync(global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Sevkiyatın teslimat güzergahını optimize eder.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<RouteOptimizationResult>> OptimizeRouteAsync(int shipmentId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Sevkiyatın detay bilgilerini getirir.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<CYRIVIA.Application.Interfaces.Sales.ShipmentDetailDto>> GetShipmentDetailAsync(int shipmentId, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Sistemde kayıtlı olan araçların listesini filtreleme (müsaitlik durumu) ile getirir.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<global::System.Collections.Generic.List<VehicleDto>>> GetVehiclesAsync(bool availableOnly = false, global::System.Threading.CancellationToken ct = default);

/// <summary>
/// Sistemde kayıtlı şoförlerin listesini filtreleme (müsaitlik durumu) ile getirir.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<global::System.Collections.Generic.List<DriverDto>>> GetDriversAsync(bool availableOnly = false, global::System.Threading.CancellationToken ct = default);
}
}
