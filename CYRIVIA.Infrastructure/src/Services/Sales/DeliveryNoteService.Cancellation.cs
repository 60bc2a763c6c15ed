/*
 * Cancels a delivery note inside one database transaction and reports the outcome as a Result
 * rather than throwing. The note is loaded with its lines and their sales order lines. Missing,
 * delivered or already-cancelled notes are refused, as are notes with an e-dispatch UUID that were
 * not imported, unless adminOverride is set. For a shipped, non-imported note, each line's
 * quantity goes back to its inventory lot with a Return transaction and is taken off the order
 * line's shipped quantity. Reservations are then redone for confirmed, non-deleted orders, and
 * every touched order's shipment figures are recalculated before the note is marked cancelled,
 * audited, saved and committed.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class DeliveryNoteService : IDeliveryNoteService
    {
        /// <summary>
        /// Delivered and already-cancelled notes are refused, and only shipped (stock deducted)
        /// notes that were not imported return stock.
        /// </summary>
        public async Task<Result> CancelDeliveryNoteAsync(int id, string? cancellationReason = null,
            bool adminOverride = false, CancellationToken cancellationToken = default)
        {
            // The early failure returns below leave without committing, so nothing staged before
            // them is written.
            await using var tx = await _context.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // ThenInclude is needed because the stock reversal and the order recalculation
                // both read each line's SalesOrderDetail.
                var note = await _context.DeliveryNotes
                    .Include(d => d.Details)
                        .ThenInclude(dd => dd.SalesOrderDetail)
                    .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

                if (note == null)
                    return Result.Failure($"İrsaliye bulunamadı. ID: {id}");

                if (note.Status == DeliveryNoteStatus.Delivered)
                    return Result.Failure("Teslim edilmiş irsaliyeler iptal edilemez.");

                if (note.Status == DeliveryNoteStatus.Cancelled)
                    return Result.Failure("İrsaliye zaten iptal edilmiş.");

                // GİB'e gönderilmiş e-İrsaliye yerelden yalnız adminOverride ile iptal edilebilir.
                bool imported = IsImportedFromGartevia(note.EDispatchUUID, note.Notes);
                // Imported notes skip this check even when they carry a UUID; for the rest, a
                // non-empty EDispatchUUID blocks cancellation unless adminOverride is true.
                if (!adminOverride && !imported && !string.IsNullOrEmpty(note.EDispatchUUID))
                    return Result.Failure(
                        "GİB'e gönderilmiş e-İrsaliye yerelden iptal edilemez (yalnız admin).");

                // affectedOrderIds: yalnız stok geri verilen durumlarda doldurulur (aşağı bkz.).
                HashSet<int> affectedOrderIds = new();

                // Yalnız stoğu düşülmüş irsaliyede stok geri verilir; Gartevia'tan ithal
                // irsaliyeler stoksuz yaşar.
                if (!imported && note.Status == DeliveryNoteStatus.Shipped)
                {
                    // Lines without a lot still reduce their order line's shipped quantity below;
                    // lines without an order line can still return stock.
                    foreach (var detail in note.Details)
                    {
                        if (detail.InventoryLotId.HasValue)
                        {
                            var lot = await _context.InventoryLots
                                .FirstOrDefaultAsync(l => l.Id == detail.InventoryLotId.Value, cancellationToken);
                            if (lot != null)
                            {
                                // Both counters rise by the same amount: a lot at Quantity 40 and
                                // Available 30 that had 10 shipped ends at 50 and 40.
                                lot.AvailableQuantity += detail.QuantityShipped;
                                // Quantity de geri — yoksa AvailableQuantity > Quantity olur.
                                lot.Quantity += detail.QuantityShipped;

                                // TransactedBy: irsaliyenin sahibi, yoksa 0.
                                _context.InventoryTransactions.Add(new InventoryTransaction
                                {
                                    TransactionDate = DateTime.Now,
                                    TransactionType = InventoryTransactionType.Return,
                                    WarehouseId = lot.WarehouseId,
                                    ProductId = detail.ProductId,
                                    LotNumber = lot.LotNumber,
                                    Quantity = detail.QuantityShipped,
                                    UnitId = detail.UnitId,
                                    ReferenceType = "DeliveryNoteCancel",
                                    ReferenceId = note.Id,
                                    UnitCost = lot.UnitCost,
                                    TotalCost = lot.UnitCost.HasValue
                                        ? detail.QuantityShipped * lot.UnitCost.Value : null,
                                    TransactedBy = note.CreatedBy ?? 0,
                                });
                            }
                        }

                        if (detail.SalesOrderDetail != null)
                        {
                            // The result is clamped at zero; with ShippedQuantity 3 and
                            // QuantityShipped 5 it becomes -2, then 0.
                            detail.SalesOrderDetail.ShippedQuantity -= detail.QuantityShipped;
                            if (detail.SalesOrderDetail.ShippedQuantity < 0)
                                detail.SalesOrderDetail.ShippedQuantity = 0;
                            // Sipariş durumu aşağıda senkronize edilir.
                            affectedOrderIds.Add(detail.SalesOrderDetail.SalesOrderId);
                        }
                    }

                    // Stoğa döndürülen kalemlerin rezervleri, yalnız silinmemiş ve onaylı
                    // siparişler için geri alınır.
                    if (affectedOrderIds.Count > 0)
                    {
                        // Orders are filtered here but not in the recalculation below, so deleted
                        // or unconfirmed orders still get their percentages updated, just no
                        // reservation.
                        var activeOrderIds = await _context.SalesOrders
                            .Where(o => affectedOrderIds.Contains(o.Id) && !o.IsDeleted
                                     && o.Status == OrderStatus.Confirmed)
                            .Select(o => o.Id)
                            .ToListAsync(cancellationToken);

                        // A line qualifies only if it has a lot, an order line and an active
                        // order, because GeriAyirAsync receives the lot id and the order line id.
                        var affectedOrders = note.Details
                            .Where(d => d.InventoryLotId.HasValue && d.SalesOrderDetail != null
                                     && activeOrderIds.Contains(d.SalesOrderDetail.SalesOrderId))
                            .ToList();
                        foreach (var ad in affectedOrders)
                            await SalesReservationEngine.GeriAyirAsync(_context,
                                ad.SalesOrderDetail.SalesOrderId, ad.SalesOrderDetail.Id,
                                ad.InventoryLotId!.Value, ad.QuantityShipped,
                                note.CreatedBy, cancellationToken);
                    }
                }

                // Etkilenen siparişlerin sevk yüzdesi ve tam sevk durumu yeniden hesaplanır.
                if (affectedOrderIds.Count > 0)
                {
                    // The same context is already tracking these order lines, so the included
                    // Details carry the shipped quantities just decremented above, even though
                    // nothing has been saved yet.
                    var orders = await _context.SalesOrders
                        .Include(o => o.Details)
                        .Where(o => affectedOrderIds.Contains(o.Id))
                        .ToListAsync(cancellationToken);
                    foreach (var order in orders)
                    {
                        // For example, lines ordered 10 and 10 with 5 and 15 shipped give 100%;
                        // cancelling a note that shipped 5 on the second line leaves 15 of 20,
                        // which is 75% and not fully shipped.
                        decimal totalOrdered = order.Details.Sum(d => d.OrderedQuantity);
                        decimal totalShipped = order.Details.Sum(d => d.ShippedQuantity);
                        // An order with zero total ordered gets 0 instead of dividing by zero.
                        order.ShippedPercentage = totalOrdered > 0
                            ? (totalShipped / totalOrdered) * 100 : 0;
                        order.IsFullyShipped = order.ShippedPercentage >= 100;
                    }
                }

                note.Status = DeliveryNoteStatus.Cancelled;
                // The reason is appended to the existing notes on a new line, so earlier text is
                // kept.
                if (!string.IsNullOrWhiteSpace(cancellationReason))
                    note.Notes = $"{note.Notes}\n[İptal Sebebi: {cancellationReason}]";

                // This runs before the save and commit, so it falls inside the same transaction as
                // the cancellation.
                _context.Denetle("Satis", "Cancel", "DeliveryNote", note.Id,
                    $"İrsaliye iptal edildi: {note.DeliveryNoteNumber}" +
                    (string.IsNullOrWhiteSpace(cancellationReason) ? "" : $" (sebep: {cancellationReason})"),
                    note.DeliveryNoteNumber);

                await _context.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, is caught here, rolled back and
                // returned as a failure carrying the exception message.
                await tx.RollbackAsync(cancellationToken);
                return Result.Failure($"İrsaliye iptal edilirken hata oluştu: {ex.Message}");
            }
        }
    }
}
