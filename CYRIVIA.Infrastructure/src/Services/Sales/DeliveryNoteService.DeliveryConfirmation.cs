/*
 * Confirms a draft delivery note inside one database transaction. It loads the note with its lines
 * and their sales order lines, and refuses confirmation when any warehouse of the note's lots has
 * an active movement block. It then checks per-lot stock against the quantities to ship. Once
 * every lot passes, it releases the matching reservations, lowers lot quantities, writes issue
 * records, adds shipped quantities to order lines, marks the note shipped and recomputes shipped
 * percentages of related orders. The lot dictionary filled by the check is reused by the update
 * step, and nothing is stored until the single save and commit at the end.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk/irsaliye servisi. Onay (Confirm) her satırdaki lot stoğunu düşürür,
/// satış rezervasyonlarını çözer ve bağlı satış siparişlerinin sevk
/// yüzdesini/IsFullyShipped durumunu yeniden hesaplar.
/// </summary>
public partial class DeliveryNoteService : IDeliveryNoteService
{
    public async Task<Result> ConfirmDeliveryAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        // Early returns for a missing or non-draft note leave without an explicit rollback;
        // disposing the uncommitted transaction through await using discards it.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var deliveryNote = await _context.DeliveryNotes
                .Include(d => d.Details)
                .ThenInclude(dd => dd.SalesOrderDetail)
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);

            if (deliveryNote == null)
                return Result.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");

            if (deliveryNote.Status != DeliveryNoteStatus.Draft)
                return Result.Failure("Sadece taslak irsaliyeler onaylanabilir.");

            // 4.3.j — Dönem/stok dondurma kapısı
            var confirmLotIds = deliveryNote.Details
                .Where(d => d.InventoryLotId.HasValue)
                .Select(d => d.InventoryLotId!.Value)
                .ToList();
            // Notes whose lines carry no lot skip the warehouse lookup and the freeze check
            // entirely.
            if (confirmLotIds.Count > 0)
            {
                var confirmWhIds = await _context.InventoryLots
                    .Where(l => confirmLotIds.Contains(l.Id))
                    .Select(l => l.WarehouseId)
                    .Distinct()
                    .ToListAsync(cancellationToken);
                foreach (var whId in confirmWhIds)
                {
                    // Each distinct warehouse of the note's lots is checked, and the first
                    // non-null reason rolls back and fails the whole confirmation, so lines from
                    // unblocked warehouses are not shipped either.
                    var blockReason = await StockCountFreezeGuard.GetActiveMovementBlockAsync(_context, whId, cancellationToken);
                    if (blockReason != null)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return Result.Failure(StockCountFreezeGuard.BuildBlockMessage(blockReason));
                    }
                }
            }

            // Satış satırı/lot başına açık rezervasyonlar: irsaliyenin kendi
            // rezervasyonu lotun net kullanılabilir miktarına geri eklenir.
            var orderLineIds = deliveryNote.Details
                .Where(d => d.SalesOrderDetailId.HasValue)
                .Select(d => d.SalesOrderDetailId!.Value)
                .Distinct()
                .ToList();
            // The result is looked up by (sales order line id, lot id) pairs and yields the
            // quantity still reserved for that line on that lot.
            var openReservations = await SalesReservationEngine.AcikRezervBySatirLotAsync(_context, orderLineIds, cancellationToken);

            var lots = new Dictionary<int, InventoryLot>();
            var requestedByLot = new Dictionary<int, decimal>();
            var ownReservedByLot = new Dictionary<int, decimal>();

            // 1. STOK KONTROLÜ (lot başına toplam)
            foreach (var detail in deliveryNote.Details.Where(d => d.InventoryLotId.HasValue))
            {
                var lotId = detail.InventoryLotId!.Value;
                // Each lot is read once and kept, so several lines on the same lot share one
                // tracked instance and the deductions in step 2 accumulate on it.
                if (!lots.ContainsKey(lotId))
                {
                    var loadedLot = await _context.InventoryLots
                        .FirstOrDefaultAsync(l => l.Id == lotId, cancellationToken);
                    if (loadedLot is null)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return Result.Failure($"Lot bulunamadı. ID: {lotId}");
                    }
                    lots[lotId] = loadedLot;
                }

                // This is a running total per lot, so the check below compares the lot against
                // everything requested so far, and the last line of a lot sees the full sum.
                requestedByLot[lotId] = requestedByLot.GetValueOrDefault(lotId) + detail.QuantityShipped;

                if (detail.SalesOrderDetailId.HasValue &&
                    openReservations.TryGetValue((detail.SalesOrderDetailId.Value, lotId), out var reserved))
                {
                    // When several lines of the same lot have reservations, the largest single
                    // reservation is credited, not their sum.
                    ownReservedByLot[lotId] = Math.Max(ownReservedByLot.GetValueOrDefault(lotId), reserved);
                }

                var lot = lots[lotId];
                // Example: Available 10, Reserved 6 and own reservation 4 give net 8; two lines of
                // 5 and 4 on that lot pass at 5 and fail at a total of 9.
                var netAvailable = lot.AvailableQuantity - lot.ReservedQuantity + ownReservedByLot.GetValueOrDefault(lotId);
                if (netAvailable < requestedByLot[lotId])
                {
                    await transaction.RollbackAsync(cancellationToken);
                    var message = $"Yetersiz stok. Lot: {lot.LotNumber}, Net kullanılabilir: {netAvailable:N2}, İstenen: {requestedByLot[lotId]:N2}";
                    // The reservation suffix is added only when the lot's ReservedQuantity is
                    // positive.
                    var reservedNote = lot.ReservedQuantity > 0
                        ? $" (lotta {lot.ReservedQuantity:N2} birim başka belge için rezerve)"
                        : "";
                    return Result.Failure(message + reservedNote);
                }
            }

            // 2. REZERVASYON ÇÖZ + STOK DÜŞ
            foreach (var detail in deliveryNote.Details)
            {
                // Lines without a lot change neither stock nor reservations, yet their order line
                // still receives the shipped quantity below.
                if (detail.InventoryLotId.HasValue)
                {
                    // This lookup cannot miss, because step 1 either loaded every lot id used here
                    // or returned.
                    var lot = lots[detail.InventoryLotId.Value];
                    // Reservation release runs only for lines tied to a sales order line, passing
                    // the shipped quantity and the tag "SHIPPED".
                    if (detail.SalesOrderDetailId.HasValue)
                        await SalesReservationEngine.SatirIcinCozAsync(
                            _context, detail.SalesOrderDetailId.Value,
                            lot.Id, detail.QuantityShipped, "SHIPPED",
                            cancellationToken);

                    lot.AvailableQuantity -= detail.QuantityShipped;
                    // AvailableQuantity is reduced as is, while Quantity is floored at zero; for
                    // example, Quantity 3 minus 5 shipped becomes 0.
                    lot.Quantity = Math.Max(0, lot.Quantity - detail.QuantityShipped);

                    // One issue record per lot-bearing line is written, costed at the lot's unit
                    // cost, and TransactedBy falls back to 0 when the note has no creator.
                    _context.InventoryTransactions.Add(new InventoryTransaction
                    {
                        TransactionDate = DateTime.Now,
                        TransactionType = InventoryTransactionType.Issue,
                        WarehouseId = lot.WarehouseId,
                        ProductId = detail.ProductId,
                        LotNumber = lot.LotNumber,
                        Quantity = detail.QuantityShipped,
                        UnitId = detail.UnitId,
                        ReferenceType = "DeliveryNote",
                        ReferenceId = deliveryNote.Id,
                        TransactedBy = deliveryNote.CreatedBy ?? 0,
                        UnitCost = lot.UnitCost,
                        TotalCost = detail.QuantityShipped * lot.UnitCost
                    });
                }

                // The context tracks these same order line instances, so the percentages computed
                // from the reloaded orders below include this shipment.
                if (detail.SalesOrderDetail != null)
                    detail.SalesOrderDetail.ShippedQuantity += detail.QuantityShipped;
            }

            // 3. İRSALİYE DURUMU
            deliveryNote.Status = DeliveryNoteStatus.Shipped;
            // ShippedDate uses local time, like the transaction dates above.
            deliveryNote.ShippedDate = DateTime.Now;

            // Sevk yüzdesi yeniden hesaplanacak siparişler
            var relatedOrderIds = new HashSet<int>();
            // Related orders come from three sources: the single SalesOrderId, the comma-separated
            // SalesOrderIds text and each line's sales order line; the set removes duplicates.
            if (deliveryNote.SalesOrderId.HasValue)
                relatedOrderIds.Add(deliveryNote.SalesOrderId.Value);

            if (!string.IsNullOrWhiteSpace(deliveryNote.SalesOrderIds))
            {
                foreach (var idStr in deliveryNote.SalesOrderIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Entries that don't parse as integers are skipped, so the text "12, x,15"
                    // yields orders 12 and 15.
                    if (int.TryParse(idStr.Trim(), out var parsedId))
                        relatedOrderIds.Add(parsedId);
                }
            }

            foreach (var detail in deliveryNote.Details.Where(d => d.SalesOrderDetail != null))
            {
                var order = detail.SalesOrderDetail;
                if (!relatedOrderIds.Contains(order.SalesOrderId))
                    relatedOrderIds.Add(order.SalesOrderId);
            }

            // The order query runs only when at least one related order id was found.
            if (relatedOrderIds.Any())
            {
                var orders = await _context.SalesOrders
                    .Include(o => o.Details)
                    .Where(o => relatedOrderIds.Contains(o.Id))
                    .ToListAsync(cancellationToken);

                foreach (var order in orders)
                {
                    var total = order.Details.Sum(d => d.OrderedQuantity);
                    var shipped = order.Details.Sum(d => d.ShippedQuantity);
                    // Example: 40 ordered across the lines and 30 shipped give 75, so
                    // IsFullyShipped stays false; an order with zero ordered quantity gets 0.
                    order.ShippedPercentage = total > 0 ? shipped / total * 100 : 0;
                    order.IsFullyShipped = order.ShippedPercentage >= 100;
                }
            }

            // The audit call comes before SaveChangesAsync, so anything it adds to the context is
            // saved and committed together with the stock changes.
            this._context.Denetle("Satis", "Confirm", "DeliveryNote", deliveryNote.Id, $"İrsaliye onaylandı (stok düşüldü): {deliveryNote.DeliveryNoteNumber} — {deliveryNote.Details.Count} kalem, toplam {deliveryNote.Details.Sum(d => d.QuantityShipped):N2} birim", deliveryNote.DeliveryNoteNumber, "INFO");
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            // Every exception, including one from the save or the commit, ends here and becomes a
            // failed Result carrying the exception message instead of propagating.
            await transaction.RollbackAsync(cancellationToken);
            // SaveChangesAsync hatası sonrası change tracker state'i bozulur, sadece Rollback yetmez.
            _context.ChangeTracker.Clear();
            return Result.Failure($"İrsaliye onaylanırken hata oluştu: {ex.Message}");
        }
    }
}
