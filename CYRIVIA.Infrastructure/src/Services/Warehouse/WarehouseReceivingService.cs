using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Üretimden Depoya Teslim Alma servisi
/// </summary>
public class WarehouseReceivingService : IWarehouseReceivingService
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so tracked entities
    /// never carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<WarehouseReceivingService> _logger;
    /// <summary>
    /// Optional. When it is null, SendToQualityCheckAsync only moves the handoff into quality
    /// control, opens no inspection order and returns the handoff Id in place of an inspection
    /// order Id.
    /// </summary>
    private readonly CYRIVIA.Application.Interfaces.Quality.IQualityGateService? _qualityGate;

    /// <summary>
    /// The quality gate parameter defaults to null, so the service can be built without a
    /// registered IQualityGateService.
    /// </summary>
    public WarehouseReceivingService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<WarehouseReceivingService> logger,
        CYRIVIA.Application.Interfaces.Quality.IQualityGateService? qualityGate = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _qualityGate = qualityGate;
    }

    /// <summary>
    /// Bekleyen teslimleri getir
    /// </summary>
    public async Task<Result<IEnumerable<HandoffDto>>> GetPendingHandoffsAsync(
        int? warehouseId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Loads everything MapToDto reads, so the DTO carries product, unit, warehouse,
            // location, batch and packaging order details. Confirmed and cancelled handoffs are
            // left out. Rejected ones stay visible only while RejectedDate is within 30 days of
            // now in UTC, so a handoff rejected 31 days ago, or rejected with no date, drops off
            // the list.
            var query = context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.TargetLocation)
                .Include(h => h.SuggestedLocation)
                .Include(h => h.ProductionBatch)
                .Include(h => h.PackagingOrder)
                .Where(h => h.Status != HandoffStatus.Confirmed && 
                           h.Status != HandoffStatus.Cancelled &&
                           // Reddedilen teslimler yalnız son 30 günde listelenir;
                           // red tarihi olmayan kayıt listeye girmez.
                           (h.Status != HandoffStatus.Rejected ||
                            (h.RejectedDate != null &&
                             h.RejectedDate >= DateTime.UtcNow.AddDays(-30))));

            // When no warehouse is given, pending handoffs of all warehouses are returned.
            if (warehouseId.HasValue)
                query = query.Where(h => h.TargetWarehouseId == warehouseId.Value);

            // Newest handoffs come first by creation date. An empty result is a success with an
            // empty list.
            var handoffs = await query
                .OrderByDescending(h => h.CreatedDate)
                .ToListAsync(cancellationToken);

            var dtos = handoffs.Select(MapToDto).ToList();

            return Result<IEnumerable<HandoffDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            // The exception message goes back to the caller inside the failure text, while the
            // full exception is only logged.
            _logger.LogError(ex, "Bekleyen teslimler getirilirken hata oluştu");
            return Result<IEnumerable<HandoffDto>>.Failure($"Bekleyen teslimler getirilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim partisi tamamlandığında teslim kaydı oluştur
    /// </summary>
    public async Task<Result<HandoffDto>> CreateHandoffFromBatchAsync(
        int batchId,
        int targetWarehouseId,
        int handedOverBy,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The batch's product feeds the product/warehouse type gate, the quality-check flag
            // and the audit label, and its unit feeds the audit text.
            var batch = await context.Set<ProductionBatch>()
                .Include(b => b.Product)
                .Include(b => b.Unit)
                .Include(b => b.ProductionOrder)
                .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);

            if (batch == null)
                return Result<HandoffDto>.Failure($"Üretim partisi bulunamadı: {batchId}");

            // Parti tamamlanmadan teslim alınamaz
            if (batch.Status != "COMPLETED")
                return Result<HandoffDto>.Failure("Sadece tamamlanmış partiler için teslim oluşturulabilir");

            // AKTİF teslim var mı? Reddedilen/iptal teslimin kilidi olmasın —
            // düzeltme/yeniden üretim sonrası yeni teslim açılabilir.
            var existingHandoff = await context.Set<ProductionWarehouseHandoff>()
                .FirstOrDefaultAsync(h => h.ProductionBatchId == batchId &&
                    h.Status != HandoffStatus.Rejected && h.Status != HandoffStatus.Cancelled, cancellationToken);

            // Only an active handoff blocks creation because the query skips Rejected and
            // Cancelled. A batch whose handoff was rejected or cancelled can therefore be handed
            // off again and then has more than one handoff record.
            if (existingHandoff != null)
                return Result<HandoffDto>.Failure($"Bu parti için zaten teslim kaydı mevcut: {existingHandoff.HandoffNumber}");

            // The target warehouse is loaded for its type and virtual flag, which the gate below
            // reads, and for its name in the audit text.
            var warehouse = await context.Set<Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.Id == targetWarehouseId, cancellationToken);
            if (warehouse == null)
                return Result<HandoffDto>.Failure($"Hedef depo bulunamadı: {targetWarehouseId}");

            // Ürün/depo tipi kapısı
            var urunKapisi = await UrunDepoKapisiAsync(context, batch.Product.ProductType, UrunEtiketi(batch.Product), warehouse, cancellationToken);
            // A non-null message means the product type does not fit the warehouse type, for
            // example a YariMamul batch sent to a non-virtual MAMUL_DEPO. Nothing is saved, and
            // the message becomes the failure text.
            if (urunKapisi != null)
            {
                _logger.LogWarning("Teslim reddedildi (ürün/depo tipi): parti {BatchNumber} → depo {Depo}. {Gerekce}",
                    batch.BatchNumber, warehouse.WarehouseCode, urunKapisi);
                return Result<HandoffDto>.Failure(urunKapisi);
            }

            // The suggestion is computed before the transaction starts and uses ProducedQuantity,
            // falling back to PlannedQuantity when production recorded no amount. When no location
            // qualifies, the handoff is stored without a suggested location rather than failing.
            var suggestedLocation = await SuggestLocationInternalAsync(context, targetWarehouseId, batch.ProductId, batch.ProducedQuantity ?? batch.PlannedQuantity, cancellationToken);
            // The number is read and the handoff saved inside one transaction that holds the
            // handoff number lock on PostgreSQL, so a concurrent handoff from any client reads the
            // day's last number only after this one is stored.
            await using var numaraIslemi = await context.Database.BeginTransactionAsync(cancellationToken);
            // pg_advisory_xact_lock waits until no other transaction holds the same key, and
            // PostgreSQL releases it when this transaction commits or rolls back. On other
            // database providers the call is skipped, and only the in-process semaphore in
            // GenerateHandoffNumberAsync orders the number reads.
            if (context.Database.IsNpgsql())
                await context.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock({DevirNumarasiKilidi})", cancellationToken);
            // GenerateHandoffNumberAsync reads through its own context and so sees only committed
            // handoffs. The advisory lock held here keeps a second creator from reading until this
            // handoff is committed.
            var handoffNumber = await GenerateHandoffNumberAsync(cancellationToken);

            // Birim maliyet partinin çıktı lotundan taşınır
            var sourceCost = await KaynakBirimMaliyetiAsync(context, batch, cancellationToken);

            // A new handoff starts in Ready with quality status Bekliyor. QcRequired, set here
            // from the product's certifications, later makes ConfirmAndCreateInventoryAsync demand
            // an Onayli quality status. The unit cost comes from the batch's output lot and may be
            // null.
            var handoff = new ProductionWarehouseHandoff
            {
                HandoffNumber = handoffNumber,
                SourceType = "ProductionBatch",
                SourceId = batchId,
                ProductionBatchId = batchId,
                ProductId = batch.ProductId,
                LotNumber = batch.BatchNumber,
                ProducedQuantity = batch.ProducedQuantity ?? batch.PlannedQuantity,
                UnitId = batch.UnitId,
                ExpiryDate = batch.ExpiryDate,
                ManufacturingDate = batch.ManufacturingDate,
                TargetWarehouseId = targetWarehouseId,
                SuggestedLocationId = suggestedLocation?.LocationId,
                QcRequired = ShouldRequireQualityCheck(batch.Product),
                QualityStatus = HandoffQualityStatus.Bekliyor,
                Status = HandoffStatus.Ready,
                UnitCost = sourceCost,
                HandedOverBy = handedOverBy,
                HandedOverDate = DateTime.UtcNow
            };

            context.Set<ProductionWarehouseHandoff>().Add(handoff);
            // The record id is passed as null because the handoff has no database Id until
            // SaveChangesAsync runs, so the handoff number serves as the reference instead.
            context.Denetle("Depo", "Create", "ProductionWarehouseHandoff", null,
                $"Üretimden teslim kaydı oluşturuldu: {handoffNumber} — parti {batch.BatchNumber}, {UrunEtiketi(batch.Product)}, {handoff.ProducedQuantity:N2} {batch.Unit?.UnitCode}, hedef depo {warehouse.WarehouseName}",
                handoffNumber);
            // Saving before commit matters because the advisory lock is released at commit, and
            // the row must already be written when the next waiting creator reads the day's last
            // number.
            await context.SaveChangesAsync(cancellationToken);
            await numaraIslemi.CommitAsync(cancellationToken);

            // Reloaded with navigations so the returned DTO carries names and codes.
            // TargetLocation is not included since nothing sets it before acceptance.
            var created = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.SuggestedLocation)
                .Include(h => h.ProductionBatch)
                .FirstAsync(h => h.Id == handoff.Id, cancellationToken);

            _logger.LogInformation("Teslim kaydı oluşturuldu: {HandoffNumber} - Parti: {BatchNumber}", 
                handoffNumber, batch.BatchNumber);

            return Result<HandoffDto>.Success(MapToDto(created));
        }
        catch (Exception ex)
        {
            // The batch id is logged with the exception so a failed creation can be traced to its
            // batch.
            _logger.LogError(ex, "Teslim kaydı oluşturulurken hata: BatchId={BatchId}", batchId);
            return Result<HandoffDto>.Failure($"Teslim kaydı oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Paketleme emri tamamlandığında teslim kaydı oluştur
    /// </summary>
    public async Task<Result<HandoffDto>> CreateHandoffFromPackagingAsync(
        int packagingOrderLineId,
        int targetWarehouseId,
        int handedOverBy,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Loads the line with its target product for the quality-check flag and audit label,
            // its unit, and its order, whose number feeds the fallback lot number and the audit
            // text.
            var line = await context.Set<PackagingOrderLine>()
                .Include(l => l.TargetProduct)
                .Include(l => l.Unit)
                .Include(l => l.PackagingOrder)
                .FirstOrDefaultAsync(l => l.Id == packagingOrderLineId, cancellationToken);

            if (line == null)
                return Result<HandoffDto>.Failure($"Paketleme emri kalemi bulunamadı: {packagingOrderLineId}");

            // Packaging handoffs are matched by SourceType and SourceId. As with batches, rejected
            // and cancelled handoffs do not block a new one.
            var existingHandoff = await context.Set<ProductionWarehouseHandoff>()
                .FirstOrDefaultAsync(h => h.SourceType == "PackagingOrderLine" && h.SourceId == packagingOrderLineId &&
                    h.Status != HandoffStatus.Rejected && h.Status != HandoffStatus.Cancelled, cancellationToken);
            if (existingHandoff != null)
                return Result<HandoffDto>.Failure($"Bu paketleme kalemi için zaten teslim kaydı mevcut: {existingHandoff.HandoffNumber}");

            // A line whose actual quantity is still zero cannot be handed off, since that amount
            // becomes the handoff's produced quantity.
            if (line.ActualQuantity == 0)
                return Result<HandoffDto>.Failure("Paketleme kalemi için gerçekleşen miktar girilmemiş");

            var warehouse = await context.Set<Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.Id == targetWarehouseId, cancellationToken);
            if (warehouse == null)
                return Result<HandoffDto>.Failure($"Hedef depo bulunamadı: {targetWarehouseId}");

            // The suggestion uses the packaging line's actual quantity converted to decimal, the
            // same value stored as ProducedQuantity below.
            var suggestedLocation = await SuggestLocationInternalAsync(context, targetWarehouseId, line.TargetProductId, (decimal)line.ActualQuantity, cancellationToken);
            // The number is read and the handoff saved inside one transaction that holds the
            // handoff number lock on PostgreSQL, so a concurrent handoff from any client reads the
            // day's last number only after this one is stored.
            await using var numaraIslemi = await context.Database.BeginTransactionAsync(cancellationToken);
            // Uses the same lock key as the batch path, so batch and packaging handoffs draw from
            // one daily number sequence without colliding.
            if (context.Database.IsNpgsql())
                await context.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock({DevirNumarasiKilidi})", cancellationToken);
            var handoffNumber = await GenerateHandoffNumberAsync(cancellationToken);

            var handoff = new ProductionWarehouseHandoff
            {
                HandoffNumber = handoffNumber,
                SourceType = "PackagingOrderLine",
                SourceId = packagingOrderLineId,
                PackagingOrderId = line.PackagingOrderId,
                ProductId = line.TargetProductId,
                LotNumber = line.OutputLotNumber ?? $"PKG-{line.PackagingOrder.OrderNumber}-{line.LineNumber}",
                ProducedQuantity = (decimal)line.ActualQuantity,
                UnitId = line.UnitId,
                ExpiryDate = line.ExpiryDate,
                ManufacturingDate = line.ProductionDate,
                TargetWarehouseId = targetWarehouseId,
                SuggestedLocationId = suggestedLocation?.LocationId,
                QcRequired = ShouldRequireQualityCheck(line.TargetProduct),
                QualityStatus = HandoffQualityStatus.Bekliyor,
                Status = HandoffStatus.Ready,
                HandedOverBy = handedOverBy,
                HandedOverDate = DateTime.UtcNow
            };

            context.Set<ProductionWarehouseHandoff>().Add(handoff);
            context.Denetle("Depo", "Create", "ProductionWarehouseHandoff", null,
                $"Paketlemeden teslim kaydı oluşturuldu: {handoffNumber} — emir {line.PackagingOrder.OrderNumber}, {UrunEtiketi(line.TargetProduct)}, {line.ActualQuantity:N2} {line.Unit?.UnitCode}, hedef depo {warehouse.WarehouseName}",
                handoffNumber);
            // Written before commit so the lock is released only after the new number is stored.
            await context.SaveChangesAsync(cancellationToken);
            await numaraIslemi.CommitAsync(cancellationToken);

            // Includes PackagingOrder instead of ProductionBatch, so the DTO shows the packaging
            // order number and leaves the batch number null.
            var created = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.SuggestedLocation)
                .Include(h => h.PackagingOrder)
                .FirstAsync(h => h.Id == handoff.Id, cancellationToken);

            _logger.LogInformation("Paketleme teslim kaydı oluşturuldu: {HandoffNumber}", handoffNumber);

            return Result<HandoffDto>.Success(MapToDto(created));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Paketleme teslim kaydı oluşturulurken hata");
            return Result<HandoffDto>.Failure($"Teslim kaydı oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Lokasyon öner
    /// </summary>
    public async Task<Result<LocationSuggestionDto>> SuggestLocationAsync(
        int warehouseId,
        int productId,
        decimal quantity,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Shares the selection logic used at handoff creation and turns a null suggestion into
            // a failed Result.
            var suggestion = await SuggestLocationInternalAsync(context, warehouseId, productId, quantity, cancellationToken);

            if (suggestion == null)
                return Result<LocationSuggestionDto>.Failure("Uygun lokasyon bulunamadı");

            return Result<LocationSuggestionDto>.Success(suggestion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lokasyon önerilirken hata");
            return Result<LocationSuggestionDto>.Failure($"Lokasyon önerilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslimi kabul et
    /// </summary>
    public async Task<Result<HandoffDto>> AcceptHandoffAsync(
        int handoffId,
        AcceptHandoffRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Product, unit and warehouse are loaded for the audit text.
            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<HandoffDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            // Only Ready or InTransit handoffs can be accepted, so a second acceptance of a
            // Received handoff is refused.
            if (handoff.Status != HandoffStatus.Ready && handoff.Status != HandoffStatus.InTransit)
                return Result<HandoffDto>.Failure($"Bu teslim kaydı kabul edilemez. Mevcut durum: {handoff.Status}");

            // Lokasyon doğrulama
            var locationExists = await context.Set<WarehouseLocation>()
                .FirstOrDefaultAsync(l => l.Id == request.LocationId, cancellationToken);
            // The given location must exist. It becomes TargetLocationId, which
            // ConfirmAndCreateInventoryAsync later overwrites with the location it is given.
            if (locationExists == null)
                return Result<HandoffDto>.Failure($"Lokasyon bulunamadı: {request.LocationId}");

            handoff.ReceivedQuantity = request.ReceivedQuantity;
            // Variance is produced minus received. With 100 produced, receiving 97 stores 3 and
            // receiving 102 stores -2; the reason text is stored as given whatever the variance.
            handoff.VarianceQuantity = handoff.ProducedQuantity - request.ReceivedQuantity;
            handoff.VarianceReason = request.VarianceReason;
            handoff.TargetLocationId = request.LocationId;
            handoff.ReceivedBy = request.ReceivedBy;
            handoff.ReceivedDate = DateTime.UtcNow;
            handoff.Notes = request.Notes;

            // Kalite kontrol gerekli mi?
            if (request.RequireQualityCheck || handoff.QcRequired)
            {
                // Either way the handoff becomes Received. A quality check requested at acceptance
                // sets QcRequired permanently, which later stops confirmation until the quality
                // status is Onayli.
                handoff.Status = HandoffStatus.Received;
                handoff.QcRequired = true;
            }
            else
            {
                handoff.Status = HandoffStatus.Received;
            }

            // The variance clause is appended only for a non-zero variance, shown with two
            // decimals and followed by the request's reason.
            context.Denetle("Depo", "Receive", "ProductionWarehouseHandoff", handoffId,
                $"Üretimden teslim alındı: {handoff.HandoffNumber} — lot {handoff.LotNumber}, {UrunEtiketi(handoff.Product)}, teslim alınan {request.ReceivedQuantity:N2} {handoff.Unit?.UnitCode}" +
                (handoff.VarianceQuantity is > 0 or < 0 ? $" (fark {handoff.VarianceQuantity:N2}: {request.VarianceReason})" : ""),
                handoff.HandoffNumber);
            await context.SaveChangesAsync(cancellationToken);

            // Reloaded with location, batch and packaging order so the DTO shows the chosen
            // location code and the source document.
            var updated = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.TargetLocation)
                .Include(h => h.ProductionBatch)
                .Include(h => h.PackagingOrder)
                .FirstAsync(h => h.Id == handoffId, cancellationToken);

            _logger.LogInformation("Teslim kabul edildi: {HandoffNumber} - Miktar: {ReceivedQuantity}", 
                handoff.HandoffNumber, request.ReceivedQuantity);

            return Result<HandoffDto>.Success(MapToDto(updated));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslim kabul edilirken hata: HandoffId={HandoffId}", handoffId);
            return Result<HandoffDto>.Failure($"Teslim kabul edilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslimi reddet
    /// </summary>
    public async Task<Result<HandoffDto>> RejectHandoffAsync(
        int handoffId,
        string reason,
        int rejectedBy,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<HandoffDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            // Every other status can be rejected, including Rejected itself, which then gets a new
            // rejecting user, date and reason. A Confirmed handoff cannot be rejected because
            // stock has already been booked for it.
            if (handoff.Status == HandoffStatus.Confirmed || handoff.Status == HandoffStatus.Cancelled)
                return Result<HandoffDto>.Failure($"Bu teslim kaydı reddedilemez. Mevcut durum: {handoff.Status}");

            handoff.Status = HandoffStatus.Rejected;
            handoff.RejectedBy = rejectedBy;
            handoff.RejectedDate = DateTime.UtcNow;
            handoff.RejectionReason = reason;
            // Setting RejectedDate keeps the handoff in GetPendingHandoffsAsync for the following
            // 30 days. The quality status is set to Red alongside the status.
            handoff.QualityStatus = HandoffQualityStatus.Red;

            context.Denetle("Depo", "Reject", "ProductionWarehouseHandoff", handoffId,
                $"Teslim reddedildi: {handoff.HandoffNumber} — lot {handoff.LotNumber}, {UrunEtiketi(handoff.Product)}, {handoff.ProducedQuantity:N2} {handoff.Unit?.UnitCode}; neden: {reason}",
                handoff.HandoffNumber);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogWarning("Teslim reddedildi: {HandoffNumber} - Neden: {Reason}", handoff.HandoffNumber, reason);

            // MapToDto sees only product, unit and warehouse here, so batch number, packaging
            // order number and location codes in the returned DTO are null.
            return Result<HandoffDto>.Success(MapToDto(handoff));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslim reddedilirken hata: HandoffId={HandoffId}", handoffId);
            return Result<HandoffDto>.Failure($"Teslim reddedilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Reddedilmiş teslimi yeniden kabule sunar: teslime hazır ve kalite bekliyor durumuna döner,
    /// red bilgisi temizlenir; önceki red nedeni denetim kaydında kalır.
    /// </summary>
    public async Task<Result<HandoffDto>> ResubmitHandoffAsync(
        int handoffId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<HandoffDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");
            // Only a rejected handoff can be resubmitted; any other state fails with its status
            // named.
            if (handoff.Status != HandoffStatus.Rejected)
                return Result<HandoffDto>.Failure($"Yalnız reddedilmiş teslim yeniden sunulabilir. Mevcut durum: {handoff.Status}");

            // The reason is kept before it is cleared so the audit entry can still record it.
            var oncekiNeden = handoff.RejectionReason;
            // Back to Ready and Bekliyor, so the handoff can again be accepted through
            // AcceptHandoffAsync. Fields set by an earlier acceptance, such as received quantity,
            // variance and target location, are not touched.
            handoff.Status = HandoffStatus.Ready;
            handoff.QualityStatus = HandoffQualityStatus.Bekliyor;
            handoff.RejectedBy = null;
            handoff.RejectedDate = null;
            handoff.RejectionReason = null;
            handoff.ModifiedBy = userId;
            handoff.ModifiedDate = DateTime.UtcNow;

            context.Denetle("Depo", "Resubmit", "ProductionWarehouseHandoff", handoffId,
                $"Teslim yeniden sunuldu: {handoff.HandoffNumber} — lot {handoff.LotNumber}; önceki red nedeni: {oncekiNeden}",
                handoff.HandoffNumber);
            await context.SaveChangesAsync(cancellationToken);

            return Result<HandoffDto>.Success(MapToDto(handoff));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslim yeniden sunulurken hata: HandoffId={HandoffId}", handoffId);
            return Result<HandoffDto>.Failure($"Teslim yeniden sunulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslimi kabul et ve Inventory Lot oluştur
    /// </summary>
    public async Task<Result<CYRIVIA.Application.DTOs.InventoryLotDto>> ConfirmAndCreateInventoryAsync(
        int handoffId,
        int locationId,
        int confirmedBy,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Everything below, including the new lot, the receipt, the source lot deduction and
            // both saves, commits together or not at all. An early return leaves without commit,
            // and disposing the uncommitted transaction rolls it back.
            using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            // Guards against booking the same handoff into stock twice.
            if (handoff.IsInventoryCreated)
                return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure("Bu teslim için stok zaten oluşturulmuş");

            // Ready, InTransit, Received and InQualityCheck all pass this check; whether a quality
            // approval is still missing is decided next.
            if (handoff.Status == HandoffStatus.Rejected || handoff.Status == HandoffStatus.Cancelled)
                return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure($"Bu teslim kaydı onaylanamaz. Mevcut durum: {handoff.Status}");

            // Handoffs that need quality control are confirmed only with an "Onayli" quality
            // status. Other handoffs can be confirmed from any state other than rejected or
            // cancelled that does not already have stock created.
            if (handoff.QcRequired && handoff.QualityStatus != HandoffQualityStatus.Onayli)
                return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure("Kalite kontrolü gerekli ve henüz onaylanmamış");

            var location = await context.Set<WarehouseLocation>()
                .FirstOrDefaultAsync(l => l.Id == locationId, cancellationToken);
            // This location becomes the new lot's location and the handoff's TargetLocationId.
            if (location == null)
                return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure($"Lokasyon bulunamadı: {locationId}");

            // Quantity falls back to the produced amount when the handoff was never received
            // through AcceptHandoffAsync. Only rejected and cancelled handoffs are stopped by status.
            var quantity = handoff.ReceivedQuantity ?? handoff.ProducedQuantity;

            // The new lot puts the full quantity into available stock with nothing reserved or
            // quarantined, and it is marked Approved because any required quality approval was
            // checked above.
            var inventoryLot = new InventoryLot
            {
                WarehouseId = handoff.TargetWarehouseId,
                LocationId = locationId,
                ProductId = handoff.ProductId,
                LotNumber = handoff.LotNumber,
                ManufacturingDate = handoff.ManufacturingDate,
                ExpiryDate = handoff.ExpiryDate,
                Quantity = quantity,
                AvailableQuantity = quantity,
                ReservedQuantity = 0,
                QuarantineQuantity = 0,
                UnitId = handoff.UnitId,
                QualityStatus = QualityStatus.Approved,
                UnitCost = handoff.UnitCost,
                SourceType = handoff.SourceType,
                SourceReferenceId = handoff.SourceId,
                ReceivedDate = DateTime.UtcNow
            };
            context.Set<InventoryLot>().Add(inventoryLot);
            // The location is flagged as occupied. This also holds when the source lot below turns
            // out to sit at this same location.
            location.IsOccupied = true;

            // TotalCost is quantity times unit cost, so 40 units at 2.50 give 100. With a null
            // unit cost both stay null, and they may be filled from the source lot below.
            var receiptTransaction = new InventoryTransaction
            {
                TransactionDate = DateTime.UtcNow,
                TransactionType = InventoryTransactionType.ProductionReceipt,
                WarehouseId = handoff.TargetWarehouseId,
                ProductId = handoff.ProductId,
                LotNumber = handoff.LotNumber,
                Quantity = quantity,
                UnitId = handoff.UnitId,
                ReferenceType = "ProductionWarehouseHandoff",
                ReferenceId = handoffId,
                TransactedBy = confirmedBy,
                UnitCost = handoff.UnitCost,
                TotalCost = quantity * handoff.UnitCost
            };
            context.Set<InventoryTransaction>().Add(receiptTransaction);

            // Parti teslimlerinde kaynak üretim lotu ara depodan düşülür
            if (handoff.SourceType == "ProductionBatch")
            {
                var urunId = handoff.ProductId;
                var lotNo = handoff.LotNumber;
                var hedefDepoId = handoff.TargetWarehouseId;
                // A handoff without ProductionBatchId falls back to SourceId, which the batch path
                // sets to the same batch id.
                var partiId = handoff.ProductionBatchId ?? handoff.SourceId;
                InventoryLot? kaynakLot = null;

                // The batch's recorded output lot is tried first. When the batch has none, the lot
                // is searched by product and lot number further down.
                var partiLotId = await context.Set<ProductionBatch>()
                    .Where(b => b.Id == partiId)
                    .Select(b => b.InventoryLotId)
                    .FirstOrDefaultAsync(cancellationToken);

                if (partiLotId.HasValue)
                {
                    var partiLotu = await context.Set<InventoryLot>()
                        .FirstOrDefaultAsync(l => l.Id == partiLotId.Value, cancellationToken);

                    // The batch's own lot is used only when it is not deleted, holds no
                    // quarantined quantity and is Approved.
                    if (partiLotu != null && !partiLotu.IsDeleted && partiLotu.QuarantineQuantity <= 0 &&
                        partiLotu.QualityStatus == QualityStatus.Approved)
                    {
                        kaynakLot = partiLotu;
                    }
                    else if (partiLotu != null)
                    {
                        // A batch lot that exists but fails that filter stops the whole
                        // confirmation, unlike a missing lot. Nothing is stored because the method
                        // returns before any save and the transaction is never committed.
                        _logger.LogWarning(
                            "Teslim {HandoffNumber}: parti çıktı lotu {LotId} kalite süzgecine takıldı (durum {Durum}, karantina {Karantina}, silinmiş {Silinmis}) — STOK GİRİŞİ REDDEDİLDİ.",
                            handoff.HandoffNumber, partiLotu.Id, partiLotu.QualityStatus, partiLotu.QuarantineQuantity, partiLotu.IsDeleted);
                        return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure(
                            $"Bu teslimin partisi kalite süzgecine takıldı (lot {partiLotu.LotNumber}, durum: {partiLotu.QualityStatus}" +
                            (partiLotu.QuarantineQuantity > 0 ? $", karantinada {partiLotu.QuarantineQuantity:N2}" : "") +
                            "). Stok girişi yapılamaz — teslim iptal edilip parti yeniden değerlendirilmeli.");
                    }
                }

                // Reached when the batch has no output lot or its lot row no longer exists.
                // Candidates must sit outside the target warehouse, hold positive quantity, have
                // no quarantine and be Approved. With matches of 50 and 80 units, the 80-unit lot
                // is chosen, and equal quantities go to the lower Id.
                if (kaynakLot == null)
                {
                    kaynakLot = await context.Set<InventoryLot>()
                        .Where(l => l.ProductId == urunId && l.LotNumber == lotNo && l.WarehouseId != hedefDepoId &&
                                    !l.IsDeleted && l.Quantity > 0 && l.QuarantineQuantity <= 0 &&
                                    l.QualityStatus == QualityStatus.Approved)
                        .OrderByDescending(l => l.Quantity)
                        .ThenBy(l => l.Id)
                        .FirstOrDefaultAsync(cancellationToken);
                }

                // Teslimde maliyet yoksa kaynak lotun birim maliyeti taşınır (aynı birimdeyse)
                if (kaynakLot != null && handoff.UnitCost == null && kaynakLot.UnitCost.HasValue)
                {
                    // A per-unit cost only carries over when units match. The lot, the receipt and
                    // the handoff then all get the same figure.
                    if (kaynakLot.UnitId == handoff.UnitId)
                    {
                        var birimMaliyet = kaynakLot.UnitCost.Value;
                        handoff.UnitCost = birimMaliyet;
                        inventoryLot.UnitCost = birimMaliyet;
                        receiptTransaction.UnitCost = birimMaliyet;
                        receiptTransaction.TotalCost = quantity * birimMaliyet;
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Teslim {HandoffNumber}: kaynak lot birimi ({LotUnitId}) teslim biriminden ({HandoffUnitId}) farklı — maliyet KOPYALANMADI (birim başına tutar dönüştürülmeden taşınamaz).",
                            handoff.HandoffNumber, kaynakLot.UnitId, handoff.UnitId);
                    }
                }

                // With no source lot, nothing is deducted, but the new lot and receipt are still
                // booked.
                if (kaynakLot == null)
                {
                    _logger.LogWarning(
                        "Teslim {HandoffNumber}: kaynak üretim lotu bulunamadı (ürün {ProductId}, lot {LotNumber}) — ara depo düşümü atlandı.",
                        handoff.HandoffNumber, urunId, lotNo);
                }
                else if (kaynakLot.WarehouseId == hedefDepoId && kaynakLot.LocationId == locationId)
                {
                    _logger.LogInformation(
                        "Teslim {HandoffNumber}: kaynak lot hedef depo/lokasyonun kendisi — ara depo düşümü yapılmadı.",
                        handoff.HandoffNumber);
                    context.Set<InventoryLot>().Remove(inventoryLot);
                    context.Set<InventoryTransaction>().Remove(receiptTransaction);
                    inventoryLot = kaynakLot;
                }
                else if (kaynakLot.UnitId != handoff.UnitId)
                {
                    _logger.LogWarning(
                        "Teslim {HandoffNumber}: kaynak lot birimi ({LotUnitId}) teslim biriminden ({HandoffUnitId}) farklı — ara depo düşümü atlandı.",
                        handoff.HandoffNumber, kaynakLot.UnitId, handoff.UnitId);
                }
                else
                {
                    // The deduction is capped at what the source lot holds. For 100 to hand off
                    // from a lot of 80 with 50 available and 30 reserved, 80 is deducted: quantity
                    // drops to 0, available falls by 50 to 0, and the remaining 30 come out of the
                    // reserve, which also reaches 0.
                    var dusulecek = Math.Min(quantity, kaynakLot.Quantity);
                    if (dusulecek < quantity)
                    {
                        _logger.LogWarning(
                            "Teslim {HandoffNumber}: kaynak lot {LotNumber} yetersiz (mevcut {Mevcut}, teslim {Teslim}) — eldeki kadar düşüldü.",
                            handoff.HandoffNumber, kaynakLot.LotNumber, kaynakLot.Quantity, quantity);
                    }

                    // A source lot already at zero gives a deduction of zero, so it gets no
                    // quantity change and no transfer record.
                    if (dusulecek > 0)
                    {
                        kaynakLot.Quantity -= dusulecek;
                        // Available stock is drawn first. Math.Max keeps this amount from going
                        // negative when available is already below zero.
                        var kullanilabilirDusum = Math.Max(0m, Math.Min(dusulecek, kaynakLot.AvailableQuantity));
                        kaynakLot.AvailableQuantity -= kullanilabilirDusum;
                        var kalan = dusulecek - kullanilabilirDusum;
                        // Only the part that available stock could not cover is taken from the
                        // reserve, and a warning is logged because a reservation is cut without
                        // being released.
                        if (kalan > 0 && kaynakLot.ReservedQuantity > 0)
                        {
                            var rezervDusum = Math.Min(kalan, kaynakLot.ReservedQuantity);
                            kaynakLot.ReservedQuantity -= rezervDusum;
                            _logger.LogWarning(
                                "Teslim {HandoffNumber}: kaynak lot {LotNumber} REZERV ÇÖZÜLMEDEN taşınıyor — {RezervDusum} rezerv kırpıldı (kalan rezerv {KalanRezerv}); rezervi tutan belge açıkta kalabilir.",
                                handoff.HandoffNumber, kaynakLot.LotNumber, rezervDusum, kaynakLot.ReservedQuantity);
                        }

                        // The outgoing movement is negative and priced at the source lot's cost,
                        // so 80 units at 2.50 give a total of -200; it is created with IsAccounted
                        // set.
                        context.Set<InventoryTransaction>().Add(new InventoryTransaction
                        {
                            TransactionDate = DateTime.UtcNow,
                            TransactionType = InventoryTransactionType.TransferOut,
                            WarehouseId = kaynakLot.WarehouseId,
                            ProductId = urunId,
                            LotNumber = kaynakLot.LotNumber,
                            Quantity = -dusulecek,
                            UnitId = kaynakLot.UnitId,
                            ReferenceType = "ProductionWarehouseHandoff",
                            ReferenceId = handoffId,
                            TransactedBy = confirmedBy,
                            UnitCost = kaynakLot.UnitCost,
                            TotalCost = -dusulecek * kaynakLot.UnitCost,
                            IsAccounted = true
                        });
                    }
                }
            }

            // Confirmed and IsInventoryCreated are set inside the same transaction as the stock
            // changes, so a failure from here on leaves the handoff unconfirmed.
            handoff.Status = HandoffStatus.Confirmed;
            handoff.ConfirmedBy = confirmedBy;
            handoff.ConfirmedDate = DateTime.UtcNow;
            // The location passed to this method replaces any TargetLocationId chosen at
            // acceptance.
            handoff.TargetLocationId = locationId;
            handoff.IsInventoryCreated = true;

            context.Denetle("Depo", "Confirm", "ProductionWarehouseHandoff", handoffId,
                $"Teslim onaylandı, stok girişi yapıldı: {handoff.HandoffNumber} — lot {handoff.LotNumber}, {UrunEtiketi(handoff.Product)}, {quantity:N2} {handoff.Unit?.UnitCode} → {handoff.TargetWarehouse?.WarehouseName}",
                handoff.HandoffNumber);
            // The first save gives a new lot its database Id, which the handoff can only reference
            // afterwards. When the existing lot was kept instead, its Id is already known.
            await context.SaveChangesAsync(cancellationToken);

            handoff.InventoryLotId = inventoryLot.Id;
            // The second save links the handoff to the lot before commit, so both changes appear
            // together.
            await context.SaveChangesAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);

            _logger.LogInformation("Stok oluşturuldu: Lot={LotNumber}, Miktar={Quantity}, Lokasyon={LocationId}",
                handoff.LotNumber, quantity, locationId);

            // Reloaded with navigations for the DTO. Location may be null on a lot, while product,
            // warehouse and unit are read directly.
            inventoryLot = await context.Set<InventoryLot>()
                .Include(l => l.Product)
                .Include(l => l.Unit)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .FirstAsync(l => l.Id == inventoryLot.Id, cancellationToken);

            var dto = new CYRIVIA.Application.DTOs.InventoryLotDto
            {
                Id = inventoryLot.Id,
                LotNumber = inventoryLot.LotNumber,
                ProductCode = inventoryLot.Product.ProductCode,
                ProductName = inventoryLot.Product.ProductName,
                WarehouseName = inventoryLot.Warehouse.WarehouseName,
                LocationCode = inventoryLot.Location?.LocationCode,
                Quantity = inventoryLot.Quantity,
                AvailableQuantity = inventoryLot.AvailableQuantity,
                ReservedQuantity = inventoryLot.ReservedQuantity,
                UnitCode = inventoryLot.Unit.UnitCode,
                ManufacturingDate = inventoryLot.ManufacturingDate,
                ExpiryDate = inventoryLot.ExpiryDate,
                QualityStatus = inventoryLot.QualityStatus.ToString()
            };

            return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok oluşturulurken hata: HandoffId={HandoffId}", handoffId);
            return Result<CYRIVIA.Application.DTOs.InventoryLotDto>.Failure($"Stok oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>Teslimi kalite kontrole gönder.
    /// Kalite kapısı servisi kayıtlıysa muayene emri açılır; değilse teslim yalnız kalite kontrol
    /// durumuna alınır.</summary>
    /// <returns>Data = açılan muayene emri Id'si (servis kayıtsızsa teslim Id'si).</returns>
    public async Task<Result<int>> SendToQualityCheckAsync(
        int handoffId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<int>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            // Muayene emri açılmadan kalite kontrolde bekleyen teslim yeniden gönderilebilir
            var muayenesizKontrolde = handoff.Status == HandoffStatus.InQualityCheck && !handoff.InspectionOrderId.HasValue;
            // A handoff in Ready, Confirmed or any other state is refused, as is one already in
            // quality control that has an inspection order.
            if (handoff.Status != HandoffStatus.Received && !muayenesizKontrolde)
                return Result<int>.Failure("Sadece teslim alınmış kayıtlar kalite kontrole gönderilebilir");

            // With a gate registered, opening the inspection order is delegated to it and its
            // failure message is passed on. This method saves no change to the handoff itself in
            // that branch.
            if (_qualityGate != null)
            {
                var sonuc = await _qualityGate.CreateInspectionOrderAsync(handoffId, userId, cancellationToken);
                if (!sonuc.IsSuccess)
                    return Result<int>.Failure(sonuc.ErrorMessage ?? "Muayene emri oluşturulamadı");

                _logger.LogInformation("Teslim kalite kontrole gönderildi: {HandoffNumber} (muayene emri #{InspectionOrderId})",
                    handoff.HandoffNumber, sonuc.Data);

                // IslemGunlugu.Aktif may be null. The null-coalescing then falls back to a
                // completed task, and no log entry is written.
                await (IslemGunlugu.Aktif?.TryKaydetAsync("Depo", "Send", "ProductionWarehouseHandoff", handoffId,
                    $"Teslim kalite kontrole gönderildi: {handoff.HandoffNumber} — lot {handoff.LotNumber} (muayene emri #{sonuc.Data})",
                    handoff.HandoffNumber, "INFO", null, null) ?? Task.CompletedTask);

                return Result<int>.Success(sonuc.Data);
            }

            // Without a gate, the handoff only moves to InQualityCheck with quality status
            // Kontrolde, and the handoff Id is returned in place of an inspection order Id.
            handoff.Status = HandoffStatus.InQualityCheck;
            handoff.QualityStatus = HandoffQualityStatus.Kontrolde;

            context.Denetle("Depo", "Send", "ProductionWarehouseHandoff", handoffId,
                $"Teslim kalite kontrole gönderildi: {handoff.HandoffNumber} — lot {handoff.LotNumber} (muayene emri AÇILMADI: kalite kapısı servisi kayıtsız)",
                handoff.HandoffNumber);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogWarning("Teslim kalite kontrole gönderildi ama MUAYENE EMRİ AÇILMADI (IQualityGateService kayıtsız): {HandoffNumber}",
                handoff.HandoffNumber);

            return Result<int>.Success(handoffId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kalite kontrole gönderilirken hata: HandoffId={HandoffId}", handoffId);
            return Result<int>.Failure($"Kalite kontrole gönderilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslimi kalite onayla
    /// </summary>
    public async Task<Result<HandoffDto>> ApproveHandoffQualityAsync(
        int handoffId,
        int checkedBy,
        string? notes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.PackagingOrder)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<HandoffDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            // Ready or Confirmed handoffs cannot be approved, because the warehouse must have
            // received the handoff first.
            if (handoff.Status != HandoffStatus.Received && handoff.Status != HandoffStatus.InQualityCheck)
                return Result<HandoffDto>.Failure("Sadece depoca teslim alınmış (kalite kontroldeki) teslimler onaylanabilir.");

            // A second approval is refused.
            if (handoff.QualityStatus == HandoffQualityStatus.Onayli)
                return Result<HandoffDto>.Failure("Bu teslim zaten kalite onaylı.");

            // Muayene KALDI ile sonuçlanmışsa onay verilemez
            if (handoff.QualityStatus == HandoffQualityStatus.Red && handoff.InspectionOrderId.HasValue)
            {
                // A Red quality status together with an inspection order means the inspection
                // failed. Red without an inspection order does not block approval here.
                return Result<HandoffDto>.Failure(
                    "Bu teslimin muayenesi KALDI kararıyla sonuçlanmış — şahit numuneyle onaylanamaz. Teslimi REDDET ya da düzeltme sonrası YENİDEN TESLİM kullanın.");
            }

            // Approval also moves a Received handoff to InQualityCheck. Together with Onayli, that
            // is the state ConfirmAndCreateInventoryAsync needs when QcRequired is set.
            handoff.Status = HandoffStatus.InQualityCheck;
            handoff.QualityStatus = HandoffQualityStatus.Onayli;
            // Notes are appended with a "KK: " prefix, so existing "eksik etiket" and new "uygun"
            // give "eksik etiket | KK: uygun". Blank notes leave the text unchanged.
            if (!string.IsNullOrWhiteSpace(notes))
                handoff.Notes = string.IsNullOrWhiteSpace(handoff.Notes) ? $"KK: {notes}" : $"{handoff.Notes} | KK: {notes}";

            context.Denetle("Depo", "Approve", "ProductionWarehouseHandoff", handoffId,
                $"Teslim kalite onaylandı: {handoff.HandoffNumber} — lot {handoff.LotNumber}, {UrunEtiketi(handoff.Product)}, {handoff.ProducedQuantity:N2} {handoff.Unit?.UnitCode}",
                handoff.HandoffNumber);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Teslim kalite onaylandı: {HandoffNumber} (kullanıcı {CheckedBy})", handoff.HandoffNumber, checkedBy);

            return Result<HandoffDto>.Success(MapToDto(handoff));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslim kalite onaylanırken hata: HandoffId={HandoffId}", handoffId);
            return Result<HandoffDto>.Failure($"Kalite onayı yapılamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslim detayını getir
    /// </summary>
    public async Task<Result<HandoffDto>> GetHandoffByIdAsync(
        int handoffId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Loads every navigation MapToDto reads, so this DTO is the most complete one the
            // service returns.
            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .Include(h => h.Unit)
                .Include(h => h.TargetWarehouse)
                .Include(h => h.TargetLocation)
                .Include(h => h.SuggestedLocation)
                .Include(h => h.ProductionBatch)
                .Include(h => h.PackagingOrder)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);

            if (handoff == null)
                return Result<HandoffDto>.Failure($"Teslim kaydı bulunamadı: {handoffId}");

            return Result<HandoffDto>.Success(MapToDto(handoff));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslim detayı getirilirken hata: HandoffId={HandoffId}", handoffId);
            return Result<HandoffDto>.Failure($"Teslim detayı getirilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Teslim numarası oluştur
    /// </summary>
    public async Task<string> GenerateHandoffNumberAsync(CancellationToken cancellationToken = default)
    {
        // Bu süreçteki okumaları sıraya sokar; iki kaydın aynı numarayı almasını PostgreSQL'de
        // çağıranın kayda dek tuttuğu devir numarası kilidi engeller.
        await _numberGeneratorLock.WaitAsync(cancellationToken);
        try
        {
            // A separate context, so the read sees committed handoffs only and never the caller's
            // unsaved one.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // DateTime.Today is the server's local date, so the sequence restarts on each local
            // day.
            var today = DateTime.Today;
            // SonSiraAsync yields the last sequence used that day. The next number is one above
            // it, so after 7 the new handoff is formatted with 8.
            var max = await HandoffNumberGenerator.SonSiraAsync(context, today, cancellationToken);
            return HandoffNumberGenerator.Bicimle(today, max + 1);
        }
        finally
        {
            // Released in finally, so a cancelled or failed read does not block later callers.
            _numberGeneratorLock.Release();
        }
    }

    #region Private Methods

    /// <summary>
    /// Ürün tipi ile hedef depo tipi eşleşmiyorsa gerekçeli mesaj döndürür; uyumluysa null.
    /// Yarı mamul mamul deposuna teslim edilemez; mamulün ara depoya teslimi yalnız loglanır.
    /// </summary>
    private async Task<string?> UrunDepoKapisiAsync(
        CyriviaDbContext context,
        string? productType,
        string urunEtiketi,
        Domain.Entities.MDM.Warehouse warehouse,
        CancellationToken cancellationToken)
    {
        // Product types are compared case-insensitively, and a null product type matches neither.
        var yariMamul = string.Equals(productType, "YariMamul", StringComparison.OrdinalIgnoreCase);
        var mamul = string.Equals(productType, "Mamul", StringComparison.OrdinalIgnoreCase);
        // A virtual warehouse never counts as a finished-goods warehouse, even with type
        // MAMUL_DEPO.
        var mamulDeposu = !warehouse.IsVirtual && warehouse.WarehouseType == WarehouseType.MAMUL_DEPO;

        // This is the only combination refused. The message points to up to three intermediate
        // warehouses to choose instead.
        if (yariMamul && mamulDeposu)
        {
            var araDepoOnerisi = await AraDepoOnerisiAsync(context, cancellationToken);
            return $"'{urunEtiketi}' bir YARIMAMUL (dökme); '{warehouse.WarehouseName}' bir MAMUL DEPOSU " +
                   "olduğu için buraya teslim edilemez. Dökme çıktı önce ÜRETİM ARA DEPOSUNA teslim edilir, ardından PAKETLEME EMRİ ile (dökme + ambalaj tüketilerek) mamule dönüştürülür; mamul deposuna paketleme teslimi girer. Hedef depoyu " +
                   araDepoOnerisi + " olarak seçin.";
        }

        // Virtual warehouses count as intermediate whatever their type.
        var araDepo = warehouse.IsVirtual ||
                      warehouse.WarehouseType == WarehouseType.URETIM_DEPO ||
                      warehouse.WarehouseType == WarehouseType.ARA_DEPO;
        // Finished product going to an intermediate warehouse is logged but allowed.
        if (mamul && araDepo)
        {
            _logger.LogInformation(
                "Teslim hedefi ara depo: '{Urun}' MAMUL olduğu hâlde '{Depo}' üretim ara deposuna teslim ediliyor — kural tek yönlü olduğundan ENGELLENMEDİ.",
                urunEtiketi, warehouse.WarehouseName);
        }

        // Null means compatible, and every combination other than the one above passes.
        return null;
    }

    /// <summary>Aktif üretim ara depolarından en fazla üçünü öneri metni olarak döndürür.</summary>
    private static async Task<string> AraDepoOnerisiAsync(CyriviaDbContext context, CancellationToken cancellationToken)
    {
        // Only active, non-deleted virtual, production or intermediate warehouses are offered,
        // ordered by code and limited to three.
        var depolar = await context.Set<Domain.Entities.MDM.Warehouse>()
            .AsNoTracking()
            .Where(w => w.IsActive && !w.IsDeleted &&
                        (w.IsVirtual || w.WarehouseType == WarehouseType.URETIM_DEPO || w.WarehouseType == WarehouseType.ARA_DEPO))
            .OrderBy(w => w.WarehouseCode)
            .Select(w => w.WarehouseCode + " " + w.WarehouseName)
            .Take(3)
            .ToListAsync(cancellationToken);

        // With no such warehouse, the text names the kind of warehouse generically. Otherwise
        // codes and names are joined, as in "üretim ara deposu (A1 Ara / A2 Üretim)".
        return depolar.Count == 0
            ? "bir ÜRETİM ARA DEPOSU"
            : "üretim ara deposu (" + string.Join(" / ", depolar) + ")";
    }

    /// <summary>
    /// Builds the product label for messages and audit texts: code and name joined by a dash, only
    /// the name when the code is blank, and "Ürün" for a missing product.
    /// </summary>
    private static string UrunEtiketi(Domain.Entities.MDM.Product? product)
    {
        if (product == null)
            return "Ürün";

        if (!string.IsNullOrWhiteSpace(product.ProductCode))
            return product.ProductCode + " — " + product.ProductName;

        return product.ProductName;
    }

    /// <summary>
    /// Partinin çıktı lotundan birim maliyeti okur; bulunamazsa aynı ürün ve lot numaralı
    /// maliyetli son lota bakar.
    /// </summary>
    private async Task<decimal?> KaynakBirimMaliyetiAsync(
        CyriviaDbContext context, ProductionBatch batch, CancellationToken cancellationToken)
    {

        decimal? cost = null;
        // The batch's own output lot is asked first. A lot with a null cost counts the same as no
        // lot.
        if (batch.InventoryLotId.HasValue)
        {
            var sourceLotId = batch.InventoryLotId.Value;
            cost = await context.Set<InventoryLot>()
                .Where(l => l.Id == sourceLotId)
                .Select(l => l.UnitCost)
                .FirstOrDefaultAsync(cancellationToken);
        }

        if (cost == null)
        {
            var lotNo = batch.BatchNumber;
            var urunId = batch.ProductId;
            // The fallback picks the non-deleted lot with the same product, same lot number and a
            // cost that has the highest Id.
            cost = await context.Set<InventoryLot>()
                .Where(l => l.ProductId == urunId && l.LotNumber == lotNo && !l.IsDeleted && l.UnitCost != null)
                .OrderByDescending(l => l.Id)
                .Select(l => l.UnitCost)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // A null cost is still returned, so the handoff is created without cost and the warning
        // records it.
        if (cost == null)
        {
            _logger.LogWarning(
                "Teslim maliyetsiz oluşuyor: parti {BatchNumber} çıktı lotunda birim maliyet yok — depo lotu ve COGS 0 kalır.",
                batch.BatchNumber);
        }

        return cost;
    }

    private async Task<LocationSuggestionDto?> SuggestLocationInternalAsync(
        CyriviaDbContext context,
        int warehouseId,
        int productId,
        decimal quantity,
        CancellationToken cancellationToken)
    {
        // An unknown product yields no suggestion.
        var product = await context.Set<Domain.Entities.MDM.Product>()
            .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);
        if (product == null)
            return null;

        // Önce aynı ürünün olduğu lokasyon
        var existingLotLocations = await context.Set<InventoryLot>()
            .Where(l => l.WarehouseId == warehouseId && l.ProductId == productId && l.AvailableQuantity > 0 && l.LocationId != null)
            .Select(l => l.LocationId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        // Consolidation comes first: a location in this warehouse that already holds available
        // stock of the same product.
        if (existingLotLocations.Any())
        {
            // Inactive and deleted locations drop out. Among the rest, the lowest location code
            // outside a special zone wins.
            var sameProductLocation = await context.Set<WarehouseLocation>()
                .Where(l => existingLotLocations.Contains(l.Id) && l.IsActive && !l.IsDeleted)
                .OrderBy(l => l.LocationCode)
                .ToListAsync(cancellationToken);
            // Özel alanlar otomatik yerleştirmede aday değil
            var sameProduct = sameProductLocation.FirstOrDefault(l => !CYRIVIA.Domain.Helpers.SpecialAreas.IsSpecialZone(l.Zone));
            
            if (sameProduct != null)
            {
                // Capacity and utilisation are not computed here and are returned as zero.
                return new LocationSuggestionDto
                {
                    LocationId = sameProduct.Id,
                    LocationCode = sameProduct.LocationCode,
                    ZoneName = sameProduct.LocationName ?? "Bilinmiyor",
                    AvailableCapacity = 0,
                    CurrentUtilization = 0,
                    Reason = "Aynı ürün mevcut - konsolidasyon önerisi",
                    HasSameProduct = true
                };
            }
        }

        // Boş lokasyon bul — özel alanlar aday değil
        var doluLokasyonlar = await context.Set<InventoryLot>()
            .Where(l => l.WarehouseId == warehouseId && l.LocationId != null && !l.IsDeleted && l.Quantity > 0)
            .Select(l => l.LocationId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        // A location counts as taken when any non-deleted lot with positive quantity sits there,
        // whatever its product.
        var doluSet = doluLokasyonlar.ToHashSet();

        // All active locations of the warehouse are read in code order, so the first free one by
        // code is chosen.
        var availableLocations = await context.Set<WarehouseLocation>()
            .Where(l => l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted)
            .OrderBy(l => l.LocationCode)
            .ToListAsync(cancellationToken);

        var emptyLocation = availableLocations.FirstOrDefault(l =>
            !CYRIVIA.Domain.Helpers.SpecialAreas.IsSpecialZone(l.Zone) && !doluSet.Contains(l.Id));
        
        if (emptyLocation != null)
        {
            return new LocationSuggestionDto
            {
                LocationId = emptyLocation.Id,
                LocationCode = emptyLocation.LocationCode,
                ZoneName = emptyLocation.LocationName ?? "Bilinmiyor",
                AvailableCapacity = 0,
                CurrentUtilization = 0,
                Reason = "Boş lokasyon önerisi",
                HasSameProduct = false
            };
        }

        // Null when every location is taken, inactive or in a special zone. Creation then stores
        // no suggestion, and SuggestLocationAsync returns a failure.
        return null;
    }

    /// <summary>
    /// The result is stored as QcRequired when the handoff is created.
    /// ConfirmAndCreateInventoryAsync then needs quality status Onayli before booking stock.
    /// </summary>
    private bool ShouldRequireQualityCheck(Domain.Entities.MDM.Product product)
    {
        // Helal ve organik ürünler için kalite kontrol gerekli
        return product.IsHalalCertified || product.IsOrganicCertified;
    }

    /// <summary>
    /// Copies the fields and whatever navigations the caller loaded. A missing product, unit or
    /// warehouse becomes an empty string, while missing batch, packaging order or location codes
    /// stay null. Quality status and status go out as enum names, with a Turkish label added for
    /// status.
    /// </summary>
    private HandoffDto MapToDto(ProductionWarehouseHandoff handoff)
    {
        return new HandoffDto
        {
            Id = handoff.Id,
            HandoffNumber = handoff.HandoffNumber,
            SourceType = handoff.SourceType,
            SourceId = handoff.SourceId,
            ProductionBatchId = handoff.ProductionBatchId,
            BatchNumber = handoff.ProductionBatch?.BatchNumber,
            PackagingOrderId = handoff.PackagingOrderId,
            PackagingOrderNumber = handoff.PackagingOrder?.OrderNumber,
            ProductId = handoff.ProductId,
            ProductCode = handoff.Product?.ProductCode ?? "",
            ProductName = handoff.Product?.ProductName ?? "",
            LotNumber = handoff.LotNumber,
            ProducedQuantity = handoff.ProducedQuantity,
            ReceivedQuantity = handoff.ReceivedQuantity,
            VarianceQuantity = handoff.VarianceQuantity,
            VarianceReason = handoff.VarianceReason,
            UnitId = handoff.UnitId,
            UnitCode = handoff.Unit?.UnitCode ?? "",
            ExpiryDate = handoff.ExpiryDate,
            ManufacturingDate = handoff.ManufacturingDate,
            TargetWarehouseId = handoff.TargetWarehouseId,
            TargetWarehouseName = handoff.TargetWarehouse?.WarehouseName ?? "",
            TargetLocationId = handoff.TargetLocationId,
            TargetLocationCode = handoff.TargetLocation?.LocationCode,
            SuggestedLocationId = handoff.SuggestedLocationId,
            SuggestedLocationCode = handoff.SuggestedLocation?.LocationCode,
            QcRequired = handoff.QcRequired,
            QualityStatus = handoff.QualityStatus.ToString(),
            Status = handoff.Status.ToString(),
            StatusDisplay = GetStatusDisplay(handoff.Status),
            HandedOverBy = handoff.HandedOverBy,
            HandedOverDate = handoff.HandedOverDate,
            ReceivedBy = handoff.ReceivedBy,
            ReceivedDate = handoff.ReceivedDate,
            ConfirmedBy = handoff.ConfirmedBy,
            ConfirmedDate = handoff.ConfirmedDate,
            IsInventoryCreated = handoff.IsInventoryCreated,
            InventoryLotId = handoff.InventoryLotId,
            Notes = handoff.Notes,
            CreatedAt = handoff.CreatedDate
        };
    }

    /// <summary>
    /// Turkish display labels for the statuses; any value not listed falls back to its enum name.
    /// </summary>
    private string GetStatusDisplay(HandoffStatus status) => status switch
    {
        HandoffStatus.Ready => "Teslim için Hazır",
        HandoffStatus.InTransit => "Transfer Ediliyor",
        HandoffStatus.Received => "Teslim Alındı",
        HandoffStatus.InQualityCheck => "Kalite Kontrolde",
        HandoffStatus.Confirmed => "Onaylandı",
        HandoffStatus.Rejected => "Reddedildi",
        HandoffStatus.Cancelled => "İptal",
        _ => status.ToString()
    };

    #endregion

    #region Teslim Numarası Üretimi

    /// <summary>Bu süreçte numara okumalarını sıraya sokan tek geçişli kilit.</summary>
    private static readonly SemaphoreSlim _numberGeneratorLock = new(1, 1);

    /// <summary>Devir numarası okuma ile teslim kaydı arasında tutulan pg_advisory_xact_lock anahtarı.</summary>
    private const long DevirNumarasiKilidi = 16964;

    #endregion
}
