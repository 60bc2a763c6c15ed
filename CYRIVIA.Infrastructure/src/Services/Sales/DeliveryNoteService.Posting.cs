/*
 * Posts a delivery note inside one database transaction. It loads the note, looks up its sales
 * order's OUT value and that OUT's stock balance, and requires a special approval when a
 * consumption or delivery quantity is set. It then checks the note quantity against the balance
 * unless an admin override is given. Next it asks the FIFO deduction service for a matching
 * balance record and executes the release. Only after all of that succeeds does it mark the note
 * posted, save and commit.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class DeliveryNoteService : IDeliveryNoteService
    {
        public async Task<Result> PostDeliveryNoteAsync(int id, bool adminOverride, CancellationToken cancellationToken)
        {
            // Early failure returns inside the try never commit, so disposing the transaction at
            // the end of the await using discards any uncommitted work.
            await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                var deliveryNote = await _context.Set<DeliveryNote>()
                    .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

                if (deliveryNote == null) return Result.Failure("DN not found.");
                if (deliveryNote.Status == "Posted") return Result.Failure("DN already posted.");

                // Balance check
                var soOut = await _context.Set<SalesOrder>().Where(s => s.Id == deliveryNote.SalesOrderId).Select(s => s.OUT).FirstOrDefaultAsync(cancellationToken);
                // The OUT value keys both the stock balance lookup and the FIFO search, so a
                // missing sales order or an empty OUT stops posting.
                if (string.IsNullOrEmpty(soOut)) return Result.Failure("Sales Order OUT not found.");

                var stockBalance = await _stockService.GetStockBalanceByOutAsync(soOut, cancellationToken);
                // A null balance counts as zero, so the check below fails even under admin
                // override, because it runs before the override branch.
                var availableQty = stockBalance.HasValue ? stockBalance.Value : 0;

                if (availableQty <= 0) return Result.Failure($"No stock available for OUT {soOut}.");

                // Special Approval Check
                bool isConsumption = float.TryParse(deliveryNote.QtyConsumption, out float consVal) && consVal > 0;
                bool isDelivery = float.TryParse(deliveryNote.QtyDelivery, out float delVal) && delVal > 0;
                bool hasSpecialQty = isConsumption || isDelivery;

                if (hasSpecialQty)
                {
                    string type = isConsumption ? "Konsumsi" : "Delivery";
                    var soNumber = await _context.Set<SalesOrder>().Where(s => s.Id == deliveryNote.SalesOrderId).Select(s => s.SalesOrderNumber).FirstOrDefaultAsync(cancellationToken);
                    var description = $"Sales DN Post ({type}) - SO: {soNumber}, Item: {deliveryNote.ItemNumber}, Qty: {deliveryNote.DeliveryQuantity}";
                    // A failed approval is returned unchanged and the transaction is discarded.
                    var validationResult = await ValidateSpecialApprovalAsync(type, deliveryNote.Id.ToString(), deliveryNote.QtyDelivery, deliveryNote.QtyConsumption, description, cancellationToken);
                    if (!validationResult.IsSuccess)
                    {
                        return validationResult;
                    }
                }

                // Override skips the balance comparison but still needs a positive quantity. For
                // example, with a balance of 5 and a quantity of 8, posting fails at the
                // comparison without override and goes on to the FIFO lookup with it.
                if (adminOverride)
                {
                    if (deliveryNote.DeliveryQuantity <= 0) return Result.Failure("DN Quantity must be greater than zero.");
                    // EXCEPTION: No Reservation Needed
                    availableQty = deliveryNote.DeliveryQuantity;
                }
                else
                {
                    if (deliveryNote.DeliveryQuantity > availableQty)
                        return Result.Failure($"Insufficient stock. Available: {availableQty}, Required: {deliveryNote.DeliveryQuantity}.");
                }

                // Inventory Transaction via Service
                var (fifoInv, fifoQty) = await _fifoDeductionService.FindBalanceOutIdAsync(
                    soOut,
                    deliveryNote.DeliveryQuantity,
                    cancellationToken);

                if (fifoInv == null)
                    return Result.Failure($"Balance OUT not found for Sales Order {soOut} with sufficient qty.");

                // The override flag is passed on so the release step can apply its own handling.
                var (success, error) = await _fifoDeductionService.ExecuteReleaseAsync(
                    deliveryNote,
                    fifoInv,
                    fifoQty,
                    adminOverride,
                    cancellationToken);

                if (!success)
                    return Result.Failure(error ?? "Failed to execute Outbound transaction.");

                // Statuses change only after the release succeeds.
                deliveryNote.StatusStockTransaction = "Posted";
                deliveryNote.Status = "Posted";
                deliveryNote.UpdatedAt = DateTime.UtcNow;
                deliveryNote.UpdatedBy = _currentUserService.UserId;

                // Set DOCUMENT Status if Actual Date is filled
                if (deliveryNote.ActualDeliveryDate.HasValue)
                {
                    // The delivery status is left unchanged when no actual delivery date is set.
                    deliveryNote.StatusDelivery = "Completed";
                }

                // Saving before committing makes the status changes part of the same transaction.
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, is rolled back and returned as a
                // failure result instead of being rethrown.
                await transaction.RollbackAsync(cancellationToken);
                return Result.Failure($"Error posting DN: {ex.Message}");
            }
        }
    }
}
