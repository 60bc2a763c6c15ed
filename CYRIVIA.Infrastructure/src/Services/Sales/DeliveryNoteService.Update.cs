/*
 * Replaces the lines and header fields of an existing delivery note inside one database
 * transaction. It loads the note with its lines and their sales order lines, and refuses the edit
 * once an e-dispatch UUID exists, the note is cancelled or delivered, or any quantity is invoiced.
 * For a shipped note, stock effects are reversed before the old lines go and reapplied to the new
 * lines after a capacity check per order line. Header fields are then copied, the changes saved
 * and committed, and the note is read back for the result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DeliveryNoteService : IDeliveryNoteService
{
    public async Task<Result<DeliveryNoteDto>> UpdateDeliveryNoteAsync(int id, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default)
    {
        // Early returns below do not roll back explicitly; disposing the uncommitted transaction
        // at the end of the using scope rolls it back.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var note = await _context.DeliveryNotes
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.SalesOrderDetail)
                .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

            if (note == null)
                return Result<DeliveryNoteDto>.Failure($"İrsaliye bulunamadı. ID: {id}");

            if (!string.IsNullOrEmpty(note.EDispatchUUID))
                return Result<DeliveryNoteDto>.Failure("e-İrsaliyesi gönderilmiş irsaliye düzenlenemez.");

            if (note.Status == DeliveryNoteStatus.Cancelled || note.Status == DeliveryNoteStatus.Delivered)
                return Result<DeliveryNoteDto>.Failure("İptal veya teslim edilmiş irsaliye düzenlenemez.");

            // One line with any invoiced quantity blocks the edit, even when the note is not fully
            // invoiced.
            if (note.IsFullyInvoiced || note.Details.Any(d => d.InvoicedQuantity > 0))
                return Result<DeliveryNoteDto>.Failure("Faturalanmış irsaliye düzenlenemez. Önce ilgili faturayı iptal edin.");

            // A null list counts as empty. Lines with no positive product id or no positive
            // shipped quantity are dropped silently, so input made only of such lines fails below.
            var normalizedDetails = (dto.Details ?? new List<CreateDeliveryNoteDetailDto>())
                .Where(d => d.ProductId > 0 && d.QuantityShipped > 0)
                .ToList();

            if (normalizedDetails.Count == 0)
                return Result<DeliveryNoteDto>.Failure("İrsaliyede en az bir geçerli kalem olmalıdır.");

            // Stok varsa önce ters al
            var shouldReverseStock = note.Status == DeliveryNoteStatus.Shipped || note.Status == DeliveryNoteStatus.Delivered;
            // Delivered notes were already rejected above, so only a shipped note reaches this
            // branch.
            if (shouldReverseStock)
            {
                await ReverseDeliveryStockEffectsAsync(note, cancellationToken);
            }

            // Eski detayları temizle
            _context.DeliveryNoteDetails.RemoveRange(note.Details);
            // RemoveRange marks the old rows for deletion, and Clear empties the collection so it
            // holds only the new lines.
            note.Details.Clear();

            // Yeni detayları ekle
            var lineNumber = 1;
            foreach (var d in normalizedDetails)
            {
                note.Details.Add(new DeliveryNoteDetail
                {
                    LineNumber = lineNumber++,
                    SalesOrderDetailId = d.SalesOrderDetailId,
                    ProductId = d.ProductId,
                    QuantityShipped = d.QuantityShipped,
                    CaseQuantity = d.CaseQuantity,
                    UnitsPerCase = d.UnitsPerCase,
                    PackageDefinitionId = d.PackageDefinitionId,
                    UnitId = d.UnitId,
                    InventoryLotId = d.InventoryLotId,
                    LotNumber = d.LotNumber,
                    WarehouseLocationId = d.WarehouseLocationId,
                    Notes = d.Notes
                });
            }

            // B7 capacity check — order-linked lines only; legacy free-text-only
            // delivery notes remain editable.
            var orderLinkedLines = note.Details.Where(d => d.SalesOrderDetailId.HasValue);
            // Lines pointing at the same order line are summed. With shipments of 4 and 3 against
            // an open amount of 6, the total of 7 fails; an excess of at most Eps passes.
            foreach (var group in orderLinkedLines.GroupBy(d => d.SalesOrderDetailId!.Value))
            {
                var totalShipping = group.Sum(d => d.QuantityShipped);
                var openToShip = await GetOpenToShipAsync(group.Key, id, cancellationToken);

                if (totalShipping > openToShip + Eps)
                {
                    // Rolled back here because the stock reversal above has already run.
                    await transaction.RollbackAsync(cancellationToken);
                    return Result<DeliveryNoteDto>.Failure($"Sipariş satırı için sevk edilebilir açık miktar aşıldı (istenen {totalShipping:0.##}, açık {openToShip:0.##}).");
                }
            }

            if (shouldReverseStock)
            {
                foreach (var detail in note.Details.Where(d => d.SalesOrderDetailId.HasValue))
                {
                    // New lines carry only the foreign key, so each order line is loaded before
                    // stock effects are reapplied.
                    detail.SalesOrderDetail = await _context.Set<SalesOrderDetail>()
                        .FirstOrDefaultAsync(s => s.Id == detail.SalesOrderDetailId!.Value, cancellationToken);
                }
                await ApplyDeliveryStockEffectsAsync(note, cancellationToken);
            }

            // Başlık alanlarını güncelle
            if (dto.DeliveryDate != default) note.DeliveryDate = dto.DeliveryDate;
            // Header values are kept when the input gives a default date, a non-positive address
            // id or a null branch or warehouse.
            if (dto.ShippingAddressId > 0) note.ShippingAddressId = dto.ShippingAddressId;
            note.CustomerBranchId = dto.CustomerBranchId ?? note.CustomerBranchId;
            note.WarehouseId = dto.WarehouseId ?? note.WarehouseId;
            // These text fields are always overwritten, so leaving them out of the input clears
            // them.
            note.ShippingMethod = dto.ShippingMethod;
            note.Carrier = dto.Carrier;
            note.TrackingNumber = dto.TrackingNumber;
            note.VehiclePlate = dto.VehiclePlate;
            note.TrailerPlate = dto.TrailerPlate;
            note.DriverName = dto.DriverName;
            note.DriverPhone = dto.DriverPhone;
            note.DriverTcNo = dto.DriverTcNo;
            // V4 backlog E1 — fleet refs
            if (dto.VehicleId.HasValue) note.VehicleId = dto.VehicleId;
            if (dto.DriverId.HasValue) note.DriverId = dto.DriverId;
            note.Notes = dto.Notes;

            _context.Denetle("Satis", "Update", "DeliveryNote", note.Id,
                $"İrsaliye güncellendi: {note.DeliveryNoteNumber} ({note.Details.Count} kalem)", note.DeliveryNoteNumber);
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // The note is read again after commit rather than mapped from the tracked entity.
            return await GetDeliveryNoteByIdAsync(note.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception, including one from stock handling or saving, undoes all work and
            // returns the exception message in the failure.
            await transaction.RollbackAsync(cancellationToken);
            return Result<DeliveryNoteDto>.Failure("İrsaliye güncellenirken hata oluştu: " + ex.Message);
        }
    }
}
