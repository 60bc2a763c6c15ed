using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.DTOs.Witness;
using CYRIVIA.Application.Interfaces.Common;
using CYRIVIA.Application.Interfaces.Inventory;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Witness;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class DeliveryNoteService : IDeliveryNoteService
    {
        public async Task<Result> IssueDeliveryNoteAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
        {
            await using var transaction = await _unitOfWork.BeginTransactionAsync();
            try
            {
                var dn = await _unitOfWork.DeliveryNotes.GetByIdAsync(deliveryNoteId);
                if (dn == null) return Result.Failure("Không tìm thấy phiếu giao hàng");
                // Completed notes may be issued as well as Draft. Any other status, including
                // Issued, is refused so stock is not taken twice.
                if (dn.Status != DeliveryNoteStatus.Draft && dn.Status != DeliveryNoteStatus.Completed) 
                    return Result.Failure($"Chỉ có thể xuất kho phiếu ở trạng thái Draft hoặc Completed (Hiện tại: {dn.Status})");

                // Group by ProductId and StockId to calculate real-time taken quantities
                var groupedItems = dn.Details.GroupBy(d => new { d.ProductId, d.StockId });

                // Batch load existing reservations vào Dictionary
                var productIds = dn.Details.Select(d => d.ProductId).Distinct().ToList();
                var stockIds = dn.Details.Select(d => d.StockId).Distinct().ToList();

                // Only SalesOrder reservations with unconsumed quantity and a future expiry are
                // loaded. Expired or fully consumed ones are never touched here.
                var reservations = await _context.InventoryReservations
                    .Where(r => productIds.Contains(r.ProductId) 
                             && stockIds.Contains(r.StockId)
                             && r.SourceType == "SalesOrder"
                             && r.Quantity > r.ConsumedQuantity
                             && r.ExpiryDate > DateTime.UtcNow)
                    .ToListAsync();

                // This sums full reserved Quantity, not Quantity minus ConsumedQuantity. The loop
                // below caps each reservation at its unconsumed remainder, so a larger total only
                // means the loop runs out of reservations before reaching it.
                var reservedQuantities = reservations
                    .GroupBy(r => new { r.ProductId, r.StockId })
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

                // Batch load inventory lots
                var inventoryLots = (await _context.InventoryLots
                    .Where(l => productIds.Contains(l.ProductId) && l.RemainingQuantity > 0)
                    .OrderBy(l => l.ExpiryDate)
                    .ToListAsync())
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.ToList());
                // Lines sharing a product and stock are summed first, so two lines of 2 and 3 are
                // checked against the stock's lots as one demand of 5. Later groups for the same
                // product and stock see the lots already reduced.
                foreach (var group in groupedItems)
                {
                    var productId = group.Key.ProductId;
                    var stockId = group.Key.StockId;
                    var plannedQty = group.Sum(i => i.PlannedQuantity);

                    // 1. Check if we are fulfilling from an existing Reservation
                    var reservedQty = reservedQuantities.GetValueOrDefault(new { ProductId = productId, StockId = stockId }, 0);
                    var productReservations = reservations
                        .Where(r => r.ProductId == productId && r.StockId == stockId)
                        .ToList();

                    // If we have reserved stock, we fulfill from it (otherwise we just consume actual stock directly)
                    decimal quantityToConsumeFromReservation = Math.Min(plannedQty, reservedQty);
                    
                    decimal remainingQtyToPick = plannedQty;

                    // Step A: Consume from Inventory Lots (Actual Physical Stock)
                    // Find the lots of this product in this stock, earliest expiry first
                    var targetLots = (inventoryLots.GetValueOrDefault(productId) ?? new())
                        .Where(l => l.StockId == stockId)
                        .ToList();
                    // Lots of this stock are taken in expiry order until the grouped quantity is
                    // covered. If they together cannot cover it, the throw below rolls back the
                    // entire issue. Example: lots of 3 and 10, planned 5 → 3 then 2.
                    if (targetLots.Sum(l => l.RemainingQuantity) >= remainingQtyToPick)
                    {
                        foreach (var lot in targetLots)
                        {
                            if (remainingQtyToPick <= 0) break;
                            var take = Math.Min(lot.RemainingQuantity, remainingQtyToPick);
                            lot.RemainingQuantity -= take;
                            remainingQtyToPick -= take;
                        }
                    }

                    if (remainingQtyToPick > 0)
                    {
                        // Fallback logic if the stock's lots cannot cover it
                        throw new Exception($"Hệ thống phát hiện sự chênh lệch số lượng tồn kho. Vui lòng liên hệ quản trị.");
                    }

                    // Step B: Consume from Reservation (If any reserved qty was used)
                    decimal remainingToConsumeFromReserve = quantityToConsumeFromReservation;
                    // Consumption walks the reservations in query order, taking each one's
                    // unconsumed remainder until the planned quantity is used up. Example:
                    // remainders 4 and 6, planned 7 → first gets 4 (Completed), second gets 3.
                    foreach (var res in productReservations)
                    {
                        if (remainingToConsumeFromReserve <= 0) break;

                        var resAvailable = res.Quantity - res.ConsumedQuantity;
                        var consumeAmount = Math.Min(resAvailable, remainingToConsumeFromReserve);
                        
                        res.ConsumedQuantity += consumeAmount;
                        remainingToConsumeFromReserve -= consumeAmount;

                        // If reservation is fully consumed, mark as completed
                        if (res.ConsumedQuantity >= res.Quantity)
                        {
                            res.Status = "Completed";
                        }
                    }
                }

                var now = DateTime.UtcNow;
                dn.Status = DeliveryNoteStatus.Issued;
                dn.IssuedDate = now;
                // Trigger Durable Background Workflows
                var salesOrders = await GetLinkedSalesOrdersAsync(dn.Id, cancellationToken);
                // Only the first linked sales order gets a commission workflow. Other linked
                // orders get none from this issue.
                var firstSO = salesOrders.FirstOrDefault();
                if (firstSO != null)
                {
                    var workflow = new Domain.Entities.System.BackgroundWorkflow
                    {
                        WorkflowName = "SalesCommissionWorkflow",
                        State = "{\"SalesOrderId\": " + firstSO.Id + ", \"DeliveryNoteId\": " + dn.Id + "}",
                        // Step 0 has specific DueDate immediately
                        NextExecutionTime = now,
                        CurrentStep = 0
                    };
                    _context.BackgroundWorkflows.Add(workflow);
                }

                // Sync Real-time Fulfillment to Order Lines
                await SyncOrderLineDeliveryStatusAsync(dn.Id, cancellationToken);

                // All tracked changes are saved in one call: lot quantities, reservations, note
                // status, workflow and order-line sync. Nothing persists if any earlier step
                // throws.
                await _context.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(transaction);
                
                return Result.Success();
            }
            catch (Exception ex)
            {
                // Any exception, including the lot shortage, rolls back and returns its message as
                // the failure text instead of propagating.
                await transaction.RollbackAsync();
                return Result.Failure(ex.Message);
            }
        }
    }
}
