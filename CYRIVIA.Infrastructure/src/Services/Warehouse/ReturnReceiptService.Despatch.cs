/*
 * Creates a pending return receipt from an incoming e-despatch, without prices. Input is validated
 * and the despatch checked with ExistsForDespatchAsync before any context is opened. The header
 * and its detail lines are then built in memory and inserted with one SaveChangesAsync, and the
 * new receipt Id is returned. No stock is written here.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService
{
    /// <summary>
    /// Gelen e-İrsaliyeden (fiyatsız) iade mal kabulü açar: eşleşen satırlar irsaliye miktarı ile
    /// alınır, kabul miktarı kullanıcının girdiğidir. Stok, onay (ApproveAsync) ile oluşur.
    /// </summary>
    public async Task<Result<int>> CreateReturnReceiptFromDespatchAsync(int customerId, int warehouseId, string? uuid, string? despatchNumber,
        DateTime? despatchDate, string? vehiclePlate, string? driverName, int userId, List<(ProductMatchResult Line, decimal AcceptedQuantity)> lines,
        string? notes = null, CancellationToken ct = default)
    {
        if (customerId <= 0) return Result<int>.Failure("İade mal kabulü için müşteri zorunlu.");
        if (warehouseId <= 0) return Result<int>.Failure("İade mal kabulü için depo zorunlu.");
        // A line is kept only when its matched product Id is above zero and its accepted quantity
        // is positive; the other lines are dropped without notice.
        var matched = lines.Where(l => l.Line.MatchedProductId > 0 && l.AcceptedQuantity > 0).ToList();
        if (matched.Count == 0) return Result<int>.Failure("İade edilecek kalem yok (eşleşme/miktarları kontrol edin).");
        // Refuses a second receipt for the same despatch UUID or number.
        var mevcut = await ExistsForDespatchAsync(uuid, despatchNumber, ct);
        if (mevcut > 0) return Result<int>.Failure($"Bu irsaliye daha önce iade mal kabulüne alınmış (#{mevcut}).");
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // The receipt number is built from the despatch number, giving IMK-{number} with a -2,
            // -3 suffix on clashes, or from a timestamp when the number is blank. ReceiptDate is
            // the local current date.
            var receipt = new ReturnReceipt
            {
                ReceiptNumber = await GenerateInvoiceReceiptNumberAsync(ctx, despatchNumber, ct),
                ReceiptDate = DateTime.Today,
                CustomerId = customerId,
                WarehouseId = warehouseId,
                Status = "PENDING",
                ReceivedBy = userId,
                EDespatchUUID = string.IsNullOrWhiteSpace(uuid) ? null : uuid.Trim(),
                DespatchNumber = string.IsNullOrWhiteSpace(despatchNumber) ? null : despatchNumber.Trim(),
                DespatchDate = despatchDate,
                VehiclePlate = vehiclePlate,
                DriverName = driverName,
                Notes = notes ?? $"e-İrsaliyeden iade mal kabulü ({despatchNumber})",
                CreatedBy = userId
            };
            // Line numbers run from 1 in the order of the kept lines, so dropped lines leave no
            // gaps.
            var line = 1;
            // Received quantity is the despatch line's quantity, falling back to the accepted
            // quantity when there is no source line. UnitId falls back to 1 when the match has no
            // unit.
            foreach (var (m, kabul) in matched)
                receipt.Details.Add(new ReturnReceiptDetail
                {
                    LineNumber = line++,
                    ProductId = m.MatchedProductId!.Value,
                    ReceivedQuantity = m.SourceLine?.Quantity ?? kabul,
                    AcceptedQuantity = kabul,
                    UnitId = m.MatchedUnitId ?? 1,
                    LotNumber = NormalizeLotNo(m.ReturnLotNumber),
                    ExpiryDate = m.ReturnExpiryDate,
                    ManufacturingDate = m.ReturnManufacturingDate,
                    Disposition = NormalizeDisposition(m.ReturnDispositionCode),
                    Description = m.SourceLine?.ProductName,
                    CreatedBy = userId
                });
            ctx.Set<ReturnReceipt>().Add(receipt);
            // Details are attached through receipt.Details, so the header and its lines are
            // inserted together and the save fills in receipt.Id.
            await ctx.SaveChangesAsync(ct);
            return Result<int>.Success(receipt.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "e-İrsaliyeden iade mal kabulü oluşturulamadı ({No})", despatchNumber);
            return Result<int>.Failure("e-İrsaliyeden iade mal kabulü oluşturulamadı: " + ex.Message);
        }
    }
}
