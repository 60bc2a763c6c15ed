/*
 * Turns the product-matched lines of a sales invoice into one PENDING return receipt with a detail
 * row per matched line, and returns the new receipt id. Input is validated first, then the invoice
 * is read and checked, and any existing active receipt for it blocks creation. The header is saved
 * before the details because each detail needs the receipt's generated id. Every outcome,
 * including exceptions, comes back as a Result rather than a throw.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService : IReturnReceiptService
{
    /// <summary>Satış faturasının eşleşen satırlarını tek iade mal kabulüne yansıtır.</summary>
    public async Task<Result<int>> CreateReturnReceiptFromSalesInvoiceAsync(int salesInvoiceId, int warehouseId, int userId, string? notes, List<ProductMatchResult>? matchedLines, CancellationToken ct = default)
    {
        // Ids of zero or below are rejected before any database work is done.
        if (salesInvoiceId <= 0)
            return Result<int>.Failure("Fatura seçilmedi.");
        if (warehouseId <= 0)
            return Result<int>.Failure("İade mal kabulü için depo zorunlu.");

        // A null list is treated as empty, so it ends in the "nothing to return" failure below
        // rather than an exception.
        var lines = matchedLines ?? new List<ProductMatchResult>();
        // Lines without a matched product id, or with an id of zero or less, are dropped without
        // notice.
        var matched = lines
            .Where(l => l.MatchedProductId.HasValue && l.MatchedProductId.Value > 0)
            .ToList();
        if (matched.Count == 0)
            return Result<int>.Failure("İade edilecek kalem yok (miktarları kontrol edin).");

        try
        {
            // A fresh context comes from the factory and is disposed when the method exits.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Projects only the fields needed, without tracking, and skips soft-deleted invoices.
            var invMeta = await ctx.Set<SalesInvoice>()
                .AsNoTracking()
                .Where(i => i.Id == salesInvoiceId && !i.IsDeleted)
                .Select(i => new { i.Id, i.InvoiceNumber, i.CustomerId, i.InvoiceTypeCode, i.Status })
                .FirstOrDefaultAsync(ct);

            if (invMeta is null)
                return Result<int>.Failure("Satış faturası bulunamadı.");
            // Invoice type "IADE" is compared ignoring case, so "iade" is rejected as well.
            if (string.Equals(invMeta.InvoiceTypeCode, "IADE", StringComparison.OrdinalIgnoreCase))
                return Result<int>.Failure("İADE faturasından iade mal kabulü açılamaz — orijinal SATIŞ faturasını seçin.");
            if (invMeta.Status == Domain.Enums.InvoiceStatus.Cancelled)
                return Result<int>.Failure("İptal edilmiş faturadan iade mal kabulü açılamaz.");

            // Any receipt for this invoice that is not deleted and not CANCELLED blocks a second
            // one.
            var existing = await ctx.Set<ReturnReceipt>()
                .AsNoTracking()
                .Where(r => !r.IsDeleted && r.Status != "CANCELLED" && r.OriginalSalesInvoiceId == salesInvoiceId)
                .Select(r => new { r.Id, r.ReceiptNumber })
                .FirstOrDefaultAsync(ct);
            if (existing is not null)
                return Result<int>.Failure(
                    $"Bu fatura için zaten aktif bir iade mal kabulü var: {existing.ReceiptNumber} (#{existing.Id}).");

            var receipt = new ReturnReceipt
            {
                ReceiptNumber = await GenerateInvoiceReceiptNumberAsync(ctx, invMeta.InvoiceNumber, ct),
                ReceiptDate = DateTime.Today,
                CustomerId = invMeta.CustomerId,
                WarehouseId = warehouseId,
                Status = "PENDING",
                ReceivedBy = userId,
                EDespatchUUID = null,
                DespatchNumber = null,
                DespatchDate = null,
                OriginalSalesInvoiceId = invMeta.Id,
                Notes = notes ?? $"Satış faturasından iade mal kabulü ({invMeta.InvoiceNumber})",
                CreatedBy = userId
            };
            ctx.Set<ReturnReceipt>().Add(receipt);
            // EF Core fills receipt.Id from the database only after this save, and the detail rows
            // below need that id.
            await ctx.SaveChangesAsync(ct);

            // Numbering follows the filtered list: if three of five lines matched, they get 1, 2
            // and 3 with no gaps.
            var line = 1;
            foreach (var m in matched)
            {
                // A missing source line gives quantity 0, and the same value is used for both
                // received and accepted quantity.
                var qty = m.SourceLine?.Quantity ?? 0;
                ctx.Set<ReturnReceiptDetail>().Add(new ReturnReceiptDetail
                {
                    ReceiptId = receipt.Id,
                    LineNumber = line,
                    ProductId = m.MatchedProductId!.Value,
                    ReceivedQuantity = qty,
                    AcceptedQuantity = qty,
                    UnitId = m.MatchedUnitId ?? 1,
                    LotNumber = NormalizeLotNo(m.ReturnLotNumber),
                    ExpiryDate = m.ReturnExpiryDate,
                    ManufacturingDate = m.ReturnManufacturingDate,
                    Disposition = NormalizeDisposition(m.ReturnDispositionCode),
                    Description = m.SourceLine?.ProductName,
                    CreatedBy = userId
                });
                line++;
            }
            await ctx.SaveChangesAsync(ct);
            return Result<int>.Success(receipt.Id);
        }
        catch (Exception ex)
        {
            // The logger may be null, so logging is skipped in that case, and the exception
            // message is still returned to the caller.
            _logger?.LogError(ex, "Faturadan iade mal kabulü oluşturulamadı (fatura #{Id})", salesInvoiceId);
            return Result<int>.Failure("Faturadan iade mal kabulü oluşturulamadı: " + ex.Message);
        }
    }
}
