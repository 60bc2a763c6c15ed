/*
 * Reads and writes warehouse stock, opening a short-lived context from the factory on every call
 * so the service keeps no context state between calls. The summary path groups live lots of one
 * warehouse into per-product, per-unit totals. The recording path turns a DTO that carries a
 * warehouse name and product and unit codes into a stored InventoryTransaction with resolved Ids.
 * Both methods catch every exception, log it when a logger was supplied, and return a failed
 * Result instead of throwing.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Depo stoğu: ürün bazında stok özeti ve kod/ad ile gelen stok hareketlerinin kaydı.
/// </summary>
public class InventoryService : IInventoryService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional: when it is null, failures still come back in the Result but are not logged.
    /// </summary>
    private readonly ILogger<InventoryService>? _logger;

    public InventoryService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<InventoryService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Deponun aktif, miktarı olan lotları ürün ve birim bazında toplanır; ürün koduna göre sıralı.</summary>
    public async Task<Result<IEnumerable<InventorySummaryDto>>> GetInventorySummaryAsync(int warehouseId, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Only active, undeleted lots with a positive quantity count, so a warehouse with none
            // yields a successful empty list. The group key includes the unit, so one product held
            // in two units produces two rows. For example, lots of 5 and 3 in one unit plus 2 in
            // another give rows of 8 (LotCount 2) and 2 (LotCount 1).
            var satirlar = await context.Set<InventoryLot>().AsNoTracking()
                .Where(l => l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted && l.Quantity > 0)
                .GroupBy(l => new { l.ProductId, l.Product.ProductCode, l.Product.ProductName, l.UnitId, l.Unit.UnitCode })
                .Select(g => new InventorySummaryDto
                {
                    ProductId = g.Key.ProductId,
                    ProductCode = g.Key.ProductCode,
                    ProductName = g.Key.ProductName,
                    UnitId = g.Key.UnitId,
                    UnitCode = g.Key.UnitCode,
                    TotalQuantity = g.Sum(l => l.Quantity),
                    AvailableQuantity = g.Sum(l => l.AvailableQuantity),
                    LotCount = g.Count()
                })
                .ToListAsync(cancellationToken);
            // Sorting by product code happens in memory on the materialised list, using the
            // default string comparer.
            return Result<IEnumerable<InventorySummaryDto>>.Success(satirlar.OrderBy(s => s.ProductCode).ToList());
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Stok özeti alınamadı (depo #{WarehouseId})", warehouseId);
            return Result<IEnumerable<InventorySummaryDto>>.Failure("Stok özeti alınamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Hareketi kaydeder. Depo adı, ürün kodu ve birim kodu kimliklere çevrilir; biri bulunamazsa
    /// kayıt yapılmaz. Miktar işaretiyle saklanır (çıkış eksi).
    /// </summary>
    public async Task<Result<InventoryTransactionDto>> RecordTransactionAsync(InventoryTransactionDto transaction, CancellationToken cancellationToken = default)
    {
        try
        {
            // The type text is matched to the enum case-insensitively before any database work, so
            // an unknown type fails without opening a context.
            if (!Enum.TryParse<InventoryTransactionType>(transaction.TransactionType, true, out var tur))
                return Result<InventoryTransactionDto>.Failure($"Geçersiz hareket tipi: {transaction.TransactionType}");

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Each lookup projects to int?, so a missing row comes back as null rather than 0,
            // which the check below relies on.
            var depoId = await context.Warehouses.AsNoTracking()
                .Where(w => w.WarehouseName == transaction.WarehouseName).Select(w => (int?)w.Id).FirstOrDefaultAsync(cancellationToken);
            var urunId = await context.Products.AsNoTracking()
                .Where(p => p.ProductCode == transaction.ProductCode).Select(p => (int?)p.Id).FirstOrDefaultAsync(cancellationToken);
            var birimId = await context.Units.AsNoTracking()
                .Where(u => u.UnitCode == transaction.UnitCode).Select(u => (int?)u.Id).FirstOrDefaultAsync(cancellationToken);
            // All three lookups have already run. If any one is missing, the whole transaction is
            // rejected and nothing is written.
            if (depoId == null || urunId == null || birimId == null)
                return Result<InventoryTransactionDto>.Failure(
                    $"Stok hareketi kaydedilemedi: depo '{transaction.WarehouseName}', ürün '{transaction.ProductCode}' veya birim '{transaction.UnitCode}' bulunamadı.");

            // An unset (default) date is replaced with the current UTC time, and a blank lot
            // number is stored as null. Quantity is stored exactly as the caller sent it; no sign
            // is applied here.
            var hareket = new InventoryTransaction
            {
                TransactionDate = transaction.TransactionDate == default ? DateTime.UtcNow : transaction.TransactionDate,
                TransactionType = tur,
                WarehouseId = depoId.Value,
                ProductId = urunId.Value,
                LotNumber = string.IsNullOrWhiteSpace(transaction.LotNumber) ? null : transaction.LotNumber,
                Quantity = transaction.Quantity,
                UnitId = birimId.Value,
                ReferenceType = transaction.ReferenceType,
                ReferenceId = transaction.ReferenceId
            };
            context.Set<InventoryTransaction>().Add(hareket);
            await context.SaveChangesAsync(cancellationToken);
            // The caller's own DTO receives the generated Id and is returned, so the input object
            // is changed.
            transaction.Id = hareket.Id;
            return Result<InventoryTransactionDto>.Success(transaction);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Stok hareketi kaydedilemedi ({Reference} #{Id})", transaction.ReferenceType, transaction.ReferenceId);
            return Result<InventoryTransactionDto>.Failure("Stok hareketi kaydedilemedi: " + ex.Message);
        }
    }
}
