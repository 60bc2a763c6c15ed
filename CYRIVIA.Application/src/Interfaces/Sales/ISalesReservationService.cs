/*
 * Declares asynchronous operations that take a sales order id, or an int tolerance, and return
 * values wrapped in Result; the behaviour lives in implementing classes.
 */
using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış siparişi rezervasyon servisi interface
/// </summary>
public interface ISalesReservationService
{
    Task<Result<RezervSonucu>> RezerveEtAsync(int salesOrderId, int? userId, CancellationToken ct = default);
    Task<Result<int>> CozAsync(int salesOrderId, string reason, CancellationToken ct = default);
    Task<Result<List<AcikRezervSatiri>>> AcikRezervleriGetirAsync(int salesOrderId, CancellationToken ct = default);
    Task<Result<int>> SuresiGecenleriCozAsync(int gunTolerans, CancellationToken ct = default);
    /// <summary>
    /// Identifies the affected line by order and detail ids and takes both the old and the new lot
    /// id.
    /// </summary>
    Task<Result<decimal>> LotTakasAsync(int salesOrderId, int salesOrderDetailId, int eskiLotId, int yeniLotId,
        decimal miktarLotBiriminde, int? userId, CancellationToken ct = default);
}
