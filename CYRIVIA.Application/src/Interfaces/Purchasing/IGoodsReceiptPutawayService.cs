/*
 * Declares putaway after goods receipt: reading a receipt's putaway data, assigning a lot to a
 * location, and completing the receipt for a user.
 */
using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Purchasing;

/// <summary>
/// Mal kabul sonrası lotların rafa yerleştirilmesi
/// </summary>
public interface IGoodsReceiptPutawayService
{
    Task<PutawayInfo?> GetAsync(int receiptId, CancellationToken ct = default);
    Task<Result> AssignLocationAsync(int lotId, int locationId, CancellationToken ct = default);
    Task<Result> CompleteAsync(int receiptId, int userId, CancellationToken ct = default);
}
