/*
 * Runs the production material request workflow for stock transfers: it creates a request whose
 * source is always the active main warehouse, then moves it from Requested to Preparing to Ready,
 * and it also builds a time-ordered history and Turkish display labels for transfers. Each public
 * method opens its own DbContext from the factory, loads and checks the transfer, saves, and
 * returns a Result. Exceptions are logged and turned into a failure message rather than thrown.
 * The calls must run in order, because StartPreparingAsync accepts only Requested transfers and
 * MarkPreparedAsync only Preparing ones.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Transfer/Sevkiyat servis implementasyonu
/// </summary>
public partial class StockTransferService : IStockTransferService
{
    // Transfer numarası üretimi için süreç-içi kilit: aynı süreç içinde eş zamanlı
    // istekler aynı numarayı alamasın (sıralı). Farklı çalışan örnekler arası çakışma
    // DbUpdateException yakalayıp numarayı yeniden üreten döngü ile ele alınır.
    private static readonly SemaphoreSlim _numberGeneratorLock = new(1, 1);

    // Transfer Geçmişi Oluşturma
    private List<TransferHistoryDto> BuildTransferHistory(StockTransfer transfer)
    {
        // The creation entry is added unconditionally, so every transfer's history has at least
        // one item, even a fresh draft.
        var history = new List<TransferHistoryDto>
        {
            new()
            {
                Timestamp = transfer.CreatedDate,
                Action = "Oluşturuldu",
                Description = "Transfer taslak olarak oluşturuldu"
            }
        };

        // Onaylandığında (Pending'e geçti mi)
        if (transfer.Status >= TransferStatus.Pending && transfer.ModifiedDate.HasValue)
        {
            // The Status >= Pending test compares the enum's underlying numbers, so it matches
            // every status whose value is at least Pending's. The timestamp is ModifiedDate, which
            // StartPreparingAsync and MarkPreparedAsync below also set, so it carries the latest
            // modification time.
            history.Add(new TransferHistoryDto
            {
                Timestamp = transfer.ModifiedDate.Value,
                Action = "Onaylandı",
                Description = "Transfer onaylanarak beklemede durumuna geçti"
            });
        }

        // Sevk tarihi
        if (transfer.ShippedDate.HasValue)
        {
            history.Add(new TransferHistoryDto
            {
                Timestamp = transfer.ShippedDate.Value,
                Action = "Sevk Edildi",
                Description = "Transfer sevk edildi, stok kaynak depodan düşüldü"
            });
        }

        // Alım tarihi
        if (transfer.ReceivedDate.HasValue)
        {
            // When ReceivedBy is null, the description says "sistem" while UserName stays null.
            history.Add(new TransferHistoryDto
            {
                Timestamp = transfer.ReceivedDate.Value,
                Action = "Teslim Alındı",
                Description = $"Transfer {transfer.ReceivedBy ?? "sistem"} tarafından teslim alındı",
                UserName = transfer.ReceivedBy
            });
        }

        // İptal
        if (transfer.Status == TransferStatus.Cancelled)
        {
            // Without a ModifiedDate, the cancellation entry is stamped with the current time, so
            // it sorts after every stored date.
            history.Add(new TransferHistoryDto
            {
                Timestamp = transfer.ModifiedDate ?? DateTime.UtcNow,
                Action = "İptal Edildi",
                Description = "Transfer iptal edildi"
            });
        }

        // Entries are added in a fixed order but sorted here by timestamp. OrderBy is stable, so
        // entries with equal timestamps keep the order in which they were added.
        return history.OrderBy(h => h.Timestamp).ToList();
    }

    // Status Display
    private string GetStatusDisplay(TransferStatus status) => status switch
    {
        TransferStatus.Draft => "Taslak",
        TransferStatus.Pending => "Beklemede",
        TransferStatus.InTransit => "Yolda",
        TransferStatus.Received => "Teslim Alındı",
        TransferStatus.Cancelled => "İptal Edildi",
        TransferStatus.Requested => "Talep Edildi",
        TransferStatus.Preparing => "Hazırlanıyor",
        TransferStatus.Ready => "Hazır",
        _ => status.ToString()
    };

    // Transfer Type Display
    private string GetTransferTypeDisplay(TransferType type) => type switch
    {
        TransferType.Normal => "Normal Transfer",
        TransferType.ProductionMaterialRequest => "Üretim Malzeme Talebi",
        TransferType.ProductionReturn => "Üretim İade",
        _ => type.ToString()
    };

    // ==================== Üretim Talep İş Akışı ====================

    /// <summary>
    /// Üretim malzeme talebi oluştur
    /// </summary>
    public async Task<Result<StockTransferDto>> CreateProductionRequestAsync(
        CreateStockTransferDto dto,
        CancellationToken cancellationToken = default)
    {
        // Any exception from lookups, numbering or saving lands in the outer catch and becomes a
        // failure Result that carries the exception message.
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // FromWarehouse otomatik olarak ana depo olmalı
            var mainWarehouse = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.IsMainWarehouse && w.IsActive && !w.IsDeleted, cancellationToken);

            // Like GetMainWarehouseIdAsync, this lookup checks IsActive and IsDeleted, so an
            // inactive or deleted warehouse flagged as main cannot become the source here.
            if (mainWarehouse == null)
                return Result<StockTransferDto>.Failure("Ana depo bulunamadı. Lütfen bir depoyu ana depo olarak işaretleyin.");

            // Kaynak depoyu ana depo olarak ayarla
            dto.FromWarehouseId = mainWarehouse.Id;
            // Both values are written back into the caller's dto, so any source warehouse or type
            // the caller supplied is ignored and replaced.
            dto.TransferType = TransferType.ProductionMaterialRequest;

            var toWarehouse = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.Id == dto.ToWarehouseId, cancellationToken);
            if (toWarehouse == null)
                return Result<StockTransferDto>.Failure($"Hedef depo bulunamadı: {dto.ToWarehouseId}");

            // Because the source was just forced to the main warehouse, this rejects any request
            // whose target is the main warehouse itself.
            if (dto.FromWarehouseId == dto.ToWarehouseId)
                return Result<StockTransferDto>.Failure("Kaynak ve hedef depo aynı olamaz");

            // The number is reserved before saving, so another writer can still take it first; the
            // save loop below handles that collision.
            var transferNumberResult = await GenerateTransferNumberAsync(cancellationToken);
            if (!transferNumberResult.IsSuccess)
                return Result<StockTransferDto>.Failure(transferNumberResult.ErrorMessage!);

            // New requests start at Requested rather than Draft, so StartPreparingAsync can pick
            // them up directly. The requester and the creator are both taken from dto.CreatedById.
            var transfer = new StockTransfer
            {
                TransferNumber = transferNumberResult.Data!,
                TransferDate = dto.TransferDate,
                FromWarehouseId = dto.FromWarehouseId,
                ToWarehouseId = dto.ToWarehouseId,
                Status = TransferStatus.Requested,
                TransferType = TransferType.ProductionMaterialRequest,
                Description = dto.Description,
                Notes = dto.Notes,
                RequestedByUserId = dto.CreatedById,
                RequestedDate = DateTime.UtcNow,
                ProductionOrderId = dto.ProductionOrderId,
                PackagingOrderId = dto.PackagingOrderId,
                CreatedBy = dto.CreatedById,
                CreatedDate = DateTime.UtcNow
            };

            // Lines are numbered from 1 in the order of dto.Details; for example, three details
            // get 1, 2 and 3. Shipped and received quantities start at zero.
            var lineNumber = 1;
            foreach (var detail in dto.Details)
            {
                transfer.Details.Add(new StockTransferDetail
                {
                    LineNumber = lineNumber++,
                    ProductId = detail.ProductId,
                    InventoryLotId = detail.InventoryLotId,
                    LotNumber = detail.LotNumber,
                    ExpiryDate = detail.ExpiryDate,
                    UnitId = detail.UnitId,
                    RequestedQuantity = detail.RequestedQuantity,
                    ShippedQuantity = 0,
                    ReceivedQuantity = 0,
                    Notes = detail.Notes
                });
            }

            // Runs on the complete in-memory detail list before the transfer is added to the
            // context.
            await ApplyLotManufacturingDatesAsync(context, transfer.Details, cancellationToken);

            // Adding the root also tracks its Details collection, so header and lines are inserted
            // by the same SaveChangesAsync.
            context.Set<StockTransfer>().Add(transfer);

            // Denetim: İşlem günlüğü için denetim kaydı
            context.Denetle(
                "Depo",
                "Create",
                nameof(StockTransfer),
                null,
                $"Üretim malzeme talebi (transfer) oluşturuldu: {transfer.TransferNumber} " +
                $"({mainWarehouse.WarehouseName} → {toWarehouse.WarehouseName}, {transfer.Details.Count} kalem)",
                transfer.TransferNumber,
                "INFO");

            // Transfer numarası üretimi süreçler arası eşzamanlı çakışabilir;
            // çakışırsa (unique ihlali) numarayı yeniden üretip kaydı tekrar dene.
            const int maxDeneme = 3;
            // At most three saves are made. Attempts 1 and 2 that hit a unique violation
            // regenerate the number and loop. On attempt 3 the filter is false, so the exception
            // reaches the outer catch and the call returns a failure. Any other DbUpdateException
            // also skips the filter.
            for (var deneme = 1; ; deneme++)
            {
                try
                {
                    await context.SaveChangesAsync(cancellationToken);
                    break;
                }
                catch (DbUpdateException ex) when (deneme < maxDeneme && IsUniqueViolation(ex))
                {
                    // If a new number cannot be generated, the bare throw rethrows the original
                    // DbUpdateException, which is handled by the outer catch.
                    var yeniNo = await GenerateTransferNumberAsync(cancellationToken);
                    if (!yeniNo.IsSuccess)
                        throw;
                    // Only the number on the tracked entity changes; the rest of the pending
                    // insert is retried as is.
                    transfer.TransferNumber = yeniNo.Data!;
                    _logger.LogWarning("Transfer numarası çakıştı, yeniden üretildi: {TransferNumber} (deneme {Deneme})",
                        transfer.TransferNumber, deneme + 1);
                }
            }

            _logger.LogInformation("Üretim transfer talebi oluşturuldu: {TransferNumber}", transfer.TransferNumber);

            // Reloads the transfer with its navigation data so the returned DTO is complete.
            // transfer.Id has been filled by the successful save.
            var created = await GetTransferWithIncludesAsync(context, transfer.Id, cancellationToken);
            return Result<StockTransferDto>.Success(MapToDto(created));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim transfer talebi oluşturulurken hata");
            return Result<StockTransferDto>.Failure($"Talep oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Hazırlamaya başla
    /// </summary>
    public async Task<Result<StockTransferDto>> StartPreparingAsync(
        int id,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Loading with includes lets MapToDto at the end use related data from this same
            // tracked entity.
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);
            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");

            // Only the Requested to Preparing transition is allowed here. Any other status returns
            // a failure naming the current status.
            if (transfer.Status != TransferStatus.Requested)
                return Result<StockTransferDto>.Failure($"Sadece 'Talep Edildi' durumundaki transferler hazırlanabilir. Mevcut durum: {GetStatusDisplay(transfer.Status)}");

            transfer.Status = TransferStatus.Preparing;
            // The preparing user is recorded at this step, while PreparedDate is set later in
            // MarkPreparedAsync.
            transfer.PreparedByUserId = userId;
            transfer.ModifiedBy = userId;
            transfer.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Transfer hazırlanmaya başlandı: {TransferNumber}", transfer.TransferNumber);
            // Maps the tracked entity as saved; the transfer is not read again from the database.
            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer hazırlama başlatılırken hata: {TransferId}", id);
            return Result<StockTransferDto>.Failure($"İşlem başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Hazır olarak işaretle
    /// </summary>
    public async Task<Result<StockTransferDto>> MarkPreparedAsync(
        int id,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);
            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");

            // Only Preparing to Ready is allowed, so a Requested transfer must pass through
            // StartPreparingAsync first.
            if (transfer.Status != TransferStatus.Preparing)
                return Result<StockTransferDto>.Failure($"Sadece 'Hazırlanıyor' durumundaki transferler hazır olarak işaretlenebilir. Mevcut durum: {GetStatusDisplay(transfer.Status)}");

            transfer.Status = TransferStatus.Ready;
            // PreparedDate marks when the transfer became Ready, which is not when preparation
            // began.
            transfer.PreparedDate = DateTime.UtcNow;
            transfer.ModifiedBy = userId;
            transfer.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Transfer hazır olarak işaretlendi: {TransferNumber}", transfer.TransferNumber);
            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer hazır işaretlenirken hata: {TransferId}", id);
            return Result<StockTransferDto>.Failure($"İşlem başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Ana depo ID getir
    /// </summary>
    public async Task<Result<int>> GetMainWarehouseIdAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Uses the same active, non-deleted, main-warehouse filter as
            // CreateProductionRequestAsync, but projects only the Id. FirstOrDefaultAsync then
            // yields 0 when no warehouse matches.
            var mainWarehouse = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsMainWarehouse && w.IsActive && !w.IsDeleted)
                .Select(w => w.Id)
                .FirstOrDefaultAsync(cancellationToken);

            // Zero is the int default and is treated as "not found"; a warehouse whose Id really
            // were 0 would also be reported as missing.
            if (mainWarehouse == 0)
                return Result<int>.Failure("Ana depo bulunamadı");

            return Result<int>.Success(mainWarehouse);
        }
        catch (Exception ex)
        {
            // Query errors are logged and returned as a failure, not thrown, as in the other
            // methods.
            _logger.LogError(ex, "Ana depo sorgulanırken hata");
            return Result<int>.Failure($"Ana depo sorgulanamadı: {ex.Message}");
        }
    }
}
