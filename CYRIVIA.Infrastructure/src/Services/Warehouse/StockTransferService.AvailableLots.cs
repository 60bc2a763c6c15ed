/*
 * Returns, as DTOs, the lots of one product in one source warehouse that have stock above zero and
 * Approved quality status, earliest expiry first. Each call uses its own context from the factory,
 * and any exception is logged and returned as a failed result.
 */
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Common;using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Mal kabulde gösterilecek mevcut lotları getirir.
    /// Sadece %100 sağlam lotlar, en yakın son kullanma tarihi önce.
    /// </summary>
    public async Task<Result<IEnumerable<AvailableLotDto>>> GetAvailableLotsAsync(int fromWarehouseId, int productId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The context is disposed when the method ends, after the list has been loaded, so the
            // mapping below reads only the navigations that were already included.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The quality check compares the enum values as ints, so only lots whose status has
            // the same number as Approved pass. The Includes load the navigations the DTO reads
            // codes and names from.
            var lots = await context.Set<InventoryLot>()
                .Include(l => l.Product)
                .Include(l => l.Unit)
                .Include(l => l.Location)
                .Where(l => l.WarehouseId == fromWarehouseId
                    && l.ProductId == productId
                    && l.AvailableQuantity > 0
                    && (int)l.QualityStatus == (int)QualityStatus.Approved)
                .OrderBy(l => l.ExpiryDate)
                .ToListAsync(cancellationToken);

            // RemainingDays keeps the time of day, and the cast truncates toward zero: an expiry
            // 2.5 days ahead gives 2, and one half a day past gives 0. A null expiry gives null,
            // and a missing navigation gives an empty code or name, or a null location code.
            var result = lots.Select(l => new AvailableLotDto
            {
                InventoryLotId = l.Id,
                LotNumber = l.LotNumber,
                ProductId = l.ProductId,
                ProductCode = l.Product?.ProductCode ?? "",
                ProductName = l.Product?.ProductName ?? "",
                ManufacturingDate = l.ManufacturingDate,
                ExpiryDate = l.ExpiryDate,
                RemainingDays = l.ExpiryDate.HasValue ? (int)(l.ExpiryDate.Value - DateTime.Today).TotalDays : null,
                AvailableQuantity = l.AvailableQuantity,
                UnitCode = l.Unit?.UnitCode ?? "",
                QualityStatus = l.QualityStatus.GetDescription(),
                LocationCode = l.Location?.LocationCode
            }).ToList();

            // When no lot matches, the result is still a success with an empty list.
            return Result<IEnumerable<AvailableLotDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mevcut lotlar getirilirken hata");
            // This also catches a cancellation, so it comes back as a failure, not as a thrown
            // exception.
            return Result<IEnumerable<AvailableLotDto>>.Failure($"Mevcut lotlar getirilemedi: {ex.Message}");
        }
    }
}
