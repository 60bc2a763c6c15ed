/*
 * Moves stock between production and the warehouse. A finished production batch becomes a new
 * inventory lot with a positive output movement, and component material is taken out of lots with
 * a negative input movement plus a consumption record. Consumption plans come from the batch's
 * production order recipe, scaled by planned quantity and scrap, and are filled from approved,
 * unexpired lots in FIFO or expiry order; a plan can be previewed without writes or recorded.
 * Public write methods open a unit-of-work transaction, save as they go and commit or roll back at
 * the end, while the private Internal helpers only save and leave the transaction to their caller.
 * Every public method turns exceptions into a failed Result instead of throwing.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Üretim modülü ile Stok modülü entegrasyonu
/// </summary>
public class ProductionStockService : IProductionStockService
{
    /// <summary>
    /// Reads that need Include chains, the change tracker or aggregate queries go through _context
    /// directly, while inserts and updates go through the repositories and are flushed through
    /// _unitOfWork.
    /// </summary>
    private readonly CyriviaDbContext _context;
    private readonly IRepository<InventoryLot> _lotRepository;
    private readonly IRepository<InventoryTransaction> _transactionRepository;
    private readonly IRepository<ProductionBatch> _batchRepository;
    private readonly IRepository<ProductionConsumption> _consumptionRepository;
    /// <summary>
    /// _unitOfWork owns the transaction: in each public write method BeginTransactionAsync comes
    /// before the first read, and every exit path after it either commits or rolls back.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public ProductionStockService(
        CyriviaDbContext context,
        IRepository<InventoryLot> lotRepository,
        IRepository<InventoryTransaction> transactionRepository,
        IRepository<ProductionBatch> batchRepository,
        IRepository<ProductionConsumption> consumptionRepository,
        IUnitOfWork unitOfWork)
    {
        _context = context;
        _lotRepository = lotRepository;
        _transactionRepository = transactionRepository;
        _batchRepository = batchRepository;
        _consumptionRepository = consumptionRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Üretim partisi için stok girişi (mamul lotu) oluştur
    /// </summary>
    public async Task<Result<InventoryLotDto>> CreateProductionLotAsync(int batchId, int warehouseLocationId, CancellationToken cancellationToken = default)
    {
        // Any exception from the queries or saves lands in the catch below, which rolls back the
        // open transaction and returns the exception message inside a failed Result.
        try
        {
            // Opening the transaction first means the new lot, its movement row and the batch flag
            // further down either all commit or all roll back.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            // Parti bilgisini al
            var batch = await _context.ProductionBatches
                .Include(b => b.Product)
                .Include(b => b.Unit)
                .Include(b => b.ProductionOrder)
                .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);

            if (batch == null)
            {
                // Each early exit rolls back the transaction it opened before returning, so no
                // transaction is left open on the unit of work.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<InventoryLotDto>.Failure($"Üretim partisi bulunamadı. ID: {batchId}");
            }

            // Only a batch whose Status is exactly the string COMPLETED can be turned into stock;
            // the comparison is an ordinary case-sensitive string comparison on the loaded entity.
            if (batch.Status != "COMPLETED")
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<InventoryLotDto>.Failure($"Üretim partisi tamamlanmamış. Durum: {batch.Status}");
            }

            // IsInventoryCreated keeps a batch from getting a second lot; it is set to true
            // further down in this same transaction.
            if (batch.IsInventoryCreated)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<InventoryLotDto>.Failure("Bu parti için stok girişi zaten oluşturulmuş.");
            }

            // The lot quantity falls back from GoodQuantity to ProducedQuantity to
            // PlannedQuantity. For example, GoodQuantity null, ProducedQuantity 95 and
            // PlannedQuantity 100 give 95, while a GoodQuantity of 0 is kept rather than falling
            // through and is then rejected by the check below.
            var producedQuantity = batch.GoodQuantity ?? batch.ProducedQuantity ?? batch.PlannedQuantity;
            if (producedQuantity <= 0)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<InventoryLotDto>.Failure("Üretilen miktar 0 veya negatif olamaz.");
            }

            // Lokasyon bilgisi
            var location = await _context.WarehouseLocations
                .Include(l => l.Warehouse)
                .FirstOrDefaultAsync(l => l.Id == warehouseLocationId, cancellationToken);

            // The location decides the lot's warehouse as well, since WarehouseId on the new lot
            // and its movement is copied from location.WarehouseId.
            if (location == null)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<InventoryLotDto>.Failure($"Depo lokasyonu bulunamadı. ID: {warehouseLocationId}");
            }

            // Mamul lotu oluştur
            var lot = new InventoryLot
            {
                LotNumber = batch.BatchNumber,
                ProductId = batch.ProductId,
                WarehouseId = location.WarehouseId,
                LocationId = warehouseLocationId,
                ManufacturingDate = batch.ManufacturingDate,
                ExpiryDate = batch.ExpiryDate,
                Quantity = producedQuantity,
                AvailableQuantity = producedQuantity,
                ReservedQuantity = 0,
                QuarantineQuantity = 0,
                UnitId = batch.UnitId,
                QualityStatus = QualityStatus.Pending,
                SourceType = "Production",
                SourceReferenceId = batch.Id,
                ReceivedDate = DateTime.Now,
                CreatedDate = DateTime.Now
            };

            // The new lot takes the batch number as its lot number, starts with its whole quantity
            // available and nothing reserved or quarantined, and has Pending quality status.
            // SelectLotsForConsumptionAsync only accepts Approved lots, so it will not pick this
            // lot until its status changes.
            await _lotRepository.AddAsync(lot, cancellationToken);
            // Saving here, before the movement row and batch update, lets the database assign
            // lot.Id, which is copied into batch.InventoryLotId below; without this save that
            // value would not yet be the stored key.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Stok hareketi oluştur
            var transaction = new InventoryTransaction
            {
                TransactionDate = DateTime.Now,
                TransactionType = InventoryTransactionType.ProductionOutput,
                ProductId = batch.ProductId,
                WarehouseId = location.WarehouseId,
                LotNumber = batch.BatchNumber,
                Quantity = producedQuantity,
                UnitId = batch.UnitId,
                ReferenceType = "ProductionBatch",
                ReferenceId = batch.Id,
                TransactedBy = 0, // System
                CreatedDate = DateTime.Now
            };

            // The output movement carries the produced quantity as a positive amount and points
            // back to the batch through ReferenceType ProductionBatch and the batch Id.
            await _transactionRepository.AddAsync(transaction, cancellationToken);

            // Parti durumunu güncelle
            batch.IsInventoryCreated = true;
            // Linking the batch to its lot and location together with the flag marks it as
            // stocked; both this method and CompleteBatchWithInventoryAsync refuse a batch with
            // the flag set.
            batch.InventoryLotId = lot.Id;
            batch.WarehouseLocationId = warehouseLocationId;
            await _batchRepository.UpdateAsync(batch, cancellationToken);

            // The second save writes the movement row and the batch changes, and the commit after
            // it makes the lot, movement and batch update visible together.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            // The DTO is built from the in-memory lot and the navigations loaded by Include;
            // missing warehouse, product or unit names become empty strings, while LocationCode is
            // passed through as is.
            var dto = new InventoryLotDto
            {
                Id = lot.Id,
                WarehouseName = location.Warehouse?.WarehouseName ?? "",
                LocationCode = location.LocationCode,
                ProductCode = batch.Product?.ProductCode ?? "",
                ProductName = batch.Product?.ProductName ?? "",
                LotNumber = lot.LotNumber,
                ManufacturingDate = lot.ManufacturingDate,
                ExpiryDate = lot.ExpiryDate,
                Quantity = lot.Quantity,
                AvailableQuantity = lot.AvailableQuantity,
                ReservedQuantity = lot.ReservedQuantity,
                UnitCode = batch.Unit?.UnitCode ?? "",
                QualityStatus = lot.QualityStatus.ToString()
            };

            return Result<InventoryLotDto>.Success(dto);
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<InventoryLotDto>.Failure($"Stok girişi oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretimde kullanılan malzeme tüketimini kaydet ve stuktan düş
    /// </summary>
    public async Task<Result<bool>> RecordConsumptionAsync(ProductionConsumptionDto consumption, CancellationToken cancellationToken = default)
    {
        try
        {
            // Lot update, movement row and consumption record are written under this one
            // transaction, so a failure on any of them leaves the lot untouched.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            // Lot stoğunu kontrol et
            var lot = await _context.InventoryLots
                .FirstOrDefaultAsync(l => l.LotNumber == consumption.ConsumedLotNumber 
                    && l.ProductId == consumption.ComponentProductId
                    && l.IsActive, cancellationToken);

            // The lot is matched by lot number and product among active lots only, and if several
            // rows match, only the first one returned is changed.
            if (lot == null)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<bool>.Failure($"Lot bulunamadı. Lot No: {consumption.ConsumedLotNumber}");
            }

            // Usable stock is AvailableQuantity minus ReservedQuantity; for example, 50 available
            // with 10 reserved leaves 40, so a request for 45 fails and one for 40 passes.
            var availableQuantity = lot.AvailableQuantity - lot.ReservedQuantity;
            if (availableQuantity < consumption.ConsumedQuantity)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<bool>.Failure($"Yetersiz stok. Mevcut: {availableQuantity}, İstenen: {consumption.ConsumedQuantity}");
            }

            // Lot miktarını güncelle
            lot.Quantity -= consumption.ConsumedQuantity;
            // Quantity and AvailableQuantity both drop by the consumed amount while
            // ReservedQuantity stays as it is. Continuing the example, consuming 40 from a lot
            // with Quantity 60 leaves Quantity 20, AvailableQuantity 10 and ReservedQuantity 10,
            // so nothing more is usable.
            lot.AvailableQuantity -= consumption.ConsumedQuantity;
            await _lotRepository.UpdateAsync(lot, cancellationToken);

            // Stok hareketi oluştur (negatif miktar - tüketim)
            var transaction = new InventoryTransaction
            {
                TransactionDate = DateTime.Now,
                TransactionType = InventoryTransactionType.ProductionInput,
                ProductId = consumption.ComponentProductId,
                WarehouseId = lot.WarehouseId,
                LotNumber = consumption.ConsumedLotNumber,
                Quantity = -consumption.ConsumedQuantity,
                UnitId = consumption.UnitId,
                ReferenceType = "ProductionConsumption",
                ReferenceId = consumption.ProductionBatchId,
                TransactedBy = 0,
                CreatedDate = DateTime.Now
            };

            // The input movement stores the consumed amount as a negative quantity, so 40 consumed
            // is written as -40, and its ReferenceId is the production batch Id.
            await _transactionRepository.AddAsync(transaction, cancellationToken);

            // Tüketim kaydı oluştur
            var consumptionEntity = new ProductionConsumption
            {
                ProductionOrderId = consumption.ProductionOrderId,
                ProductionBatchId = consumption.ProductionBatchId,
                ComponentProductId = consumption.ComponentProductId,
                ConsumedLotNumber = consumption.ConsumedLotNumber,
                ConsumedQuantity = consumption.ConsumedQuantity,
                UnitId = consumption.UnitId,
                ConsumedDate = DateTime.Now,
                Notes = consumption.Notes,
                CreatedDate = DateTime.Now
            };

            await _consumptionRepository.AddAsync(consumptionEntity, cancellationToken);
            // One save writes the lot change, the movement and the consumption record, and the
            // commit right after makes all three visible together.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<bool>.Failure($"Malzeme tüketimi kaydedilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Otomatik lot seçimi (FIFO/FEFO stratejisine göre)
    /// </summary>
    public async Task<Result<IEnumerable<InventoryLotDto>>> SelectLotsForConsumptionAsync(
        int productId, 
        decimal requiredQuantity, 
        int warehouseId, 
        CancellationToken cancellationToken = default)
    {
        // No transaction and no writes here; the method only reads lots and proposes how much to
        // take from each.
        try
        {
            // Kullanılabilir lotları getir
            var query = _context.InventoryLots
                .Include(l => l.Product)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Include(l => l.Unit)
                .Where(l => l.ProductId == productId
                    && l.WarehouseId == warehouseId
                    && l.IsActive
                    && l.QualityStatus == QualityStatus.Approved // Onaylanmış
                    && (l.ExpiryDate == null || l.ExpiryDate >= DateTime.Now) // Son kullanma tarihi geçmemiş
                    && (l.AvailableQuantity - l.ReservedQuantity) > 0);

            // The strategy is read from LotStrategySettings on every call: FIFO orders by
            // ReceivedDate, and any other value orders by ExpiryDate, with ManufacturingDate
            // breaking ties in both cases.
            var orderedQuery = LotStrategySettings.ConsumptionStrategy == LotSelectionStrategy.FIFO
                ? query.OrderBy(l => l.ReceivedDate).ThenBy(l => l.ManufacturingDate)
                : query.OrderBy(l => l.ExpiryDate).ThenBy(l => l.ManufacturingDate);

            // The query only returns active, Approved lots of this product in this warehouse whose
            // expiry is unset or not yet past and whose AvailableQuantity minus ReservedQuantity
            // is above zero, so every lot in the loop below has something to give.
            var availableLots = await orderedQuery.ToListAsync(cancellationToken);

            // With no qualifying lot the call fails even when requiredQuantity is zero.
            if (!availableLots.Any())
                return Result<IEnumerable<InventoryLotDto>>.Failure($"Ürün için kullanılabilir lot bulunamadı. Ürün ID: {productId}");

            var selectedLots = new List<InventoryLotDto>();
            // Lots are drained greedily in the chosen order: for a requirement of 30 with usable
            // amounts 20 and then 15, the first DTO gets 20, the second gets 10, and a third lot
            // is never reached because remainingQty is already 0.
            var remainingQty = requiredQuantity;

            foreach (var lot in availableLots)
            {
                // A requiredQuantity of zero or less stops at the first lot, so the result is an
                // empty successful list as long as at least one lot qualified.
                if (remainingQty <= 0) break;

                var availableQty = lot.AvailableQuantity - lot.ReservedQuantity;
                var takeQty = Math.Min(remainingQty, availableQty);

                // In the returned DTO, AvailableQuantity holds the amount to take from this lot,
                // not its stock; BuildConsumptionPlanAsync reads it as the consumed quantity,
                // while Quantity and ReservedQuantity are the lot's own figures.
                selectedLots.Add(new InventoryLotDto
                {
                    Id = lot.Id,
                    WarehouseName = lot.Warehouse?.WarehouseName ?? "",
                    LocationCode = lot.Location?.LocationCode,
                    ProductCode = lot.Product?.ProductCode ?? "",
                    ProductName = lot.Product?.ProductName ?? "",
                    LotNumber = lot.LotNumber,
                    ManufacturingDate = lot.ManufacturingDate,
                    ExpiryDate = lot.ExpiryDate,
                    Quantity = lot.Quantity,
                    AvailableQuantity = takeQty,
                    ReservedQuantity = lot.ReservedQuantity,
                    UnitCode = lot.Unit?.UnitCode ?? "",
                    QualityStatus = lot.QualityStatus.ToString()
                });

                remainingQty -= takeQty;
            }

            // If all lots together fall short, the whole selection fails and no partial list is
            // returned; with only the 20-unit lot for a requirement of 30, the message reports 30
            // requested and 20 available.
            if (remainingQty > 0)
                return Result<IEnumerable<InventoryLotDto>>.Failure($"Yetersiz stok. İstenen: {requiredQuantity}, Mevcut: {requiredQuantity - remainingQty}");

            return Result<IEnumerable<InventoryLotDto>>.Success(selectedLots);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<InventoryLotDto>>.Failure($"Lot seçimi sırasında hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emri için malzeme availability kontrolü
    /// </summary>
    public async Task<Result<IEnumerable<MaterialAvailabilityDto>>> CheckMaterialAvailabilityAsync(
        int productionOrderId, 
        int warehouseId, 
        CancellationToken cancellationToken = default)
    {
        // Read-only: the method reports needs against stock per recipe line and changes nothing.
        try
        {
            // Üretim emrini ve BOM detaylarını getir
            var order = await _context.ProductionOrders
                .Include(o => o.BOM)
                    .ThenInclude(b => b.Details)
                        .ThenInclude(d => d.ComponentProduct)
                .Include(o => o.BOM)
                    .ThenInclude(b => b.Details)
                        .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(o => o.Id == productionOrderId, cancellationToken);

            if (order == null)
                return Result<IEnumerable<MaterialAvailabilityDto>>.Failure($"Üretim emri bulunamadı. ID: {productionOrderId}");

            // An order without a recipe, or with a recipe that has no lines, fails instead of
            // returning an empty list.
            if (order.BOM == null || !order.BOM.Details.Any())
                return Result<IEnumerable<MaterialAvailabilityDto>>.Failure("Üretim emrine bağlı reçete bulunamadı.");

            var availability = new List<MaterialAvailabilityDto>();
            // The recipe is defined per BatchSize units of output, so its lines are scaled by
            // PlannedQuantity divided by BatchSize; a BatchSize of 0 or less uses PlannedQuantity
            // itself as the factor. For example, PlannedQuantity 200 with BatchSize 100 gives a
            // factor of 2.
            var batchMultiplier = order.BOM.BatchSize > 0 ? order.PlannedQuantity / order.BOM.BatchSize : order.PlannedQuantity;

            foreach (var detail in order.BOM.Details)
            {
                // Each line's requirement is its quantity times the factor, raised by
                // ScrapPercentage percent; a line of 4 with factor 2 and no scrap needs 8.
                var requiredQty = detail.Quantity * batchMultiplier * (1 + (detail.ScrapPercentage / 100));

                // The stock sum uses the same lot filter as SelectLotsForConsumptionAsync, except
                // that lots with no usable quantity are not excluded, so a lot reserved beyond its
                // available amount lowers the total.
                var availableStock = await _context.InventoryLots
                    .Where(l => l.ProductId == detail.ComponentProductId
                        && l.WarehouseId == warehouseId
                        && l.IsActive
                        && l.QualityStatus == QualityStatus.Approved
                        && (l.ExpiryDate == null || l.ExpiryDate >= DateTime.Now))
                    .SumAsync(l => (l.AvailableQuantity - l.ReservedQuantity), cancellationToken);

                // Only lots that have an expiry date count here, so EarliestExpiryDate stays null
                // when every qualifying lot has none.
                var earliestExpiry = await _context.InventoryLots
                    .Where(l => l.ProductId == detail.ComponentProductId
                        && l.WarehouseId == warehouseId
                        && l.IsActive
                        && l.QualityStatus == QualityStatus.Approved
                        && l.ExpiryDate != null
                        && l.ExpiryDate >= DateTime.Now)
                    .OrderBy(l => l.ExpiryDate)
                    .Select(l => l.ExpiryDate)
                    .FirstOrDefaultAsync(cancellationToken);

                // Requirement and stock are returned side by side without being compared; whether
                // the order can run is left to the caller.
                availability.Add(new MaterialAvailabilityDto
                {
                    ComponentProductId = detail.ComponentProductId,
                    ProductCode = detail.ComponentProduct?.ProductCode ?? "",
                    ProductName = detail.ComponentProduct?.ProductName ?? "",
                    RequiredQuantity = requiredQty,
                    AvailableQuantity = availableStock,
                    UnitCode = detail.Unit?.UnitCode ?? "",
                    EarliestExpiryDate = earliestExpiry
                });
            }

            return Result<IEnumerable<MaterialAvailabilityDto>>.Success(availability);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<MaterialAvailabilityDto>>.Failure($"Malzeme kontrolü sırasında hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Partinin reçetesine göre otomatik malzeme tüketimi (mamul tamamlanınca stuktan düş)
    /// Available lotları FIFO/FEFO stratejisine göre seçer
    /// </summary>
    public async Task<Result<IEnumerable<ProductionConsumptionDto>>> AutoConsumeForBatchAsync(
        int batchId, 
        int warehouseId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The transaction wraps both plan building and recording, so the lots seen by the plan
            // and the deductions made from them belong to the same unit of work.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            // The internal routine saves after each recorded consumption, but those saves stay
            // inside this transaction, so a failure while recording a later consumption rolls back
            // the ones saved before it.
            var result = await AutoConsumeForBatchInternalAsync(batchId, warehouseId, cancellationToken);

            if (result.IsSuccess)
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            else
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<IEnumerable<ProductionConsumptionDto>>.Failure($"Otomatik tüketim sırasında hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Reçeteye göre plan hesabı (DB değişikliği YOK) - reçeteye girdikleri için göster
    /// </summary>
    public async Task<Result<IEnumerable<ProductionConsumptionDto>>> PreviewConsumptionForBatchAsync(
        int batchId, 
        int warehouseId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Builds the same plan AutoConsumeForBatchAsync would record at this moment but writes
            // nothing, so the preview can differ from what is recorded later once stock has moved.
            var planResult = await BuildConsumptionPlanAsync(batchId, warehouseId, cancellationToken);
            if (!planResult.IsSuccess)
                return Result<IEnumerable<ProductionConsumptionDto>>.Failure(planResult.ErrorMessage);

            return Result<IEnumerable<ProductionConsumptionDto>>.Success(planResult.Data);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<ProductionConsumptionDto>>.Failure($"Sarfiyat önizleme sırasında hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Parti tamamlama akışı: Tüketim + Stok Girişi tek adımda
    /// </summary>
    [Obsolete("D4: Kanonik tamamlama yolu Üretim Emirleri → Tamamla (ProductionOrdersViewModel.Completion, tek-context + transaction). Bu yol çoklu-context nedeniyle persist etmiyordu — YENİ ÇAĞIRAN EKLEME.")]
    public async Task<Result<ProductionCompletionResultDto>> CompleteBatchWithInventoryAsync(
        int batchId,
        int sourceWarehouseId,
        int targetLocationId,
        IReadOnlyList<ProductionConsumptionDto>? adjustedConsumptions = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The context may live for the whole session; rows tracked by an earlier completion
            // are dropped so lots and batches are read as they are now (xmin included).
            _context.ChangeTracker.Clear();
            // One transaction spans both consumption and lot creation, so a failure in either
            // leaves neither the stock deductions nor the new lot behind.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            var result = new ProductionCompletionResultDto { BatchId = batchId };

            var batch = await _context.ProductionBatches
                .Include(b => b.ProductionOrder)
                .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);

            if (batch == null)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<ProductionCompletionResultDto>.Failure($"Üretim partisi bulunamadı. ID: {batchId}");
            }

            // The flag is checked before anything is consumed, so a batch that is already stocked
            // does not have its materials deducted again; CreateProductionLotInternalAsync checks
            // it once more later.
            if (batch.IsInventoryCreated)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<ProductionCompletionResultDto>.Failure("Bu parti için stok girişi zaten oluşturulmuş.");
            }

            result.BatchNumber = batch.BatchNumber;
            // ProducedQuantity is reported by the same fallback rule the new lot uses, so the
            // figure here matches the quantity of the lot created below.
            result.ProducedQuantity = batch.GoodQuantity ?? batch.ProducedQuantity ?? batch.PlannedQuantity;

            Result<IEnumerable<ProductionConsumptionDto>> consumeResult;
            // A non-empty list of adjusted consumptions is recorded as given; null or an empty
            // list falls back to the recipe plan drawn from sourceWarehouseId.
            if (adjustedConsumptions is { Count: > 0 })
            {
                foreach (var adjusted in adjustedConsumptions)
                {
                    // The caller's DTOs are changed in place so each record is tied to this batch
                    // and its order, whatever IDs they carried before. Their lots are looked up by
                    // lot number and product only, so sourceWarehouseId does not apply to them.
                    adjusted.ProductionBatchId = batchId;
                    adjusted.ProductionOrderId = batch.ProductionOrderId;
                }

                consumeResult = await RecordConsumptionsInternalAsync(adjustedConsumptions, cancellationToken);
            }
            else
            {
                consumeResult = await AutoConsumeForBatchInternalAsync(batchId, sourceWarehouseId, cancellationToken);
            }

            // A consumption failure rolls back every deduction made so far, and no lot is created.
            if (!consumeResult.IsSuccess)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                result.Success = false;
                result.Message = consumeResult.ErrorMessage;
                return Result<ProductionCompletionResultDto>.Failure(consumeResult.ErrorMessage);
            }

            // The recorded DTOs, now holding their new consumption Ids, are copied into the result
            // so the caller sees what was deducted.
            result.Consumptions = consumeResult.Data.ToList();
            result.ConsumptionCount = result.Consumptions.Count;

            // The finished lot is created after consumption inside the same transaction; unlike
            // CreateProductionLotAsync, this path does not require the batch Status to be
            // COMPLETED.
            var lotResult = await CreateProductionLotInternalAsync(batchId, targetLocationId, cancellationToken);
            if (!lotResult.IsSuccess)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                result.Success = false;
                result.Message = lotResult.ErrorMessage;
                return Result<ProductionCompletionResultDto>.Failure(lotResult.ErrorMessage);
            }

            result.CreatedLotId = lotResult.Data.Id;
            result.CreatedLotNumber = lotResult.Data.LotNumber;
            result.Success = true;
            result.Message = "Üretim partisi başarıyla tamamlandı.";

            // The commit is the last step, so the consumptions and the lot only become visible
            // once both have succeeded.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return Result<ProductionCompletionResultDto>.Success(result);
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<ProductionCompletionResultDto>.Failure($"Parti tamamlama sırasında hata oluştu: {ex.Message}");
        }
    }

    #region Private Methods

    /// <summary>
    /// Does the same checks and writes as RecordConsumptionAsync but opens, commits and rolls back
    /// nothing, leaving that to the caller. A failed lookup or stock check returns before anything
    /// is changed, and the saved consumption's Id is returned so callers can write it back onto the
    /// DTO.
    /// </summary>
    private async Task<Result<int>> RecordConsumptionInternalAsync(ProductionConsumptionDto consumption, CancellationToken cancellationToken)
    {
        var lot = await _context.InventoryLots
            .FirstOrDefaultAsync(l => l.LotNumber == consumption.ConsumedLotNumber 
                && l.ProductId == consumption.ComponentProductId
                && l.IsActive, cancellationToken);

        if (lot == null)
            return Result<int>.Failure($"Lot bulunamadı. Lot No: {consumption.ConsumedLotNumber}");

        // Same rule as in RecordConsumptionAsync: the request must fit within AvailableQuantity
        // minus ReservedQuantity.
        var availableQuantity = lot.AvailableQuantity - lot.ReservedQuantity;
        if (availableQuantity < consumption.ConsumedQuantity)
            return Result<int>.Failure($"Yetersiz stok. Mevcut: {availableQuantity}, İstenen: {consumption.ConsumedQuantity}");

        // Lot miktarını güncelle (context tracking üzerinden EF değişiklik takibi ile)
        lot.Quantity -= consumption.ConsumedQuantity;
        lot.AvailableQuantity -= consumption.ConsumedQuantity;

        var transaction = new InventoryTransaction
        {
            TransactionDate = DateTime.Now,
            TransactionType = InventoryTransactionType.ProductionInput,
            ProductId = consumption.ComponentProductId,
            WarehouseId = lot.WarehouseId,
            LotNumber = consumption.ConsumedLotNumber,
            Quantity = -consumption.ConsumedQuantity,
            UnitId = consumption.UnitId,
            ReferenceType = "ProductionConsumption",
            ReferenceId = consumption.ProductionBatchId,
            TransactedBy = 0,
            CreatedDate = DateTime.Now
        };

        // The movement row mirrors the public method's: a negative quantity of the consumed
        // amount, referencing the production batch Id.
        await _transactionRepository.AddAsync(transaction, cancellationToken);

        var consumptionEntity = new ProductionConsumption
        {
            ProductionOrderId = consumption.ProductionOrderId,
            ProductionBatchId = consumption.ProductionBatchId,
            ComponentProductId = consumption.ComponentProductId,
            ConsumedLotNumber = consumption.ConsumedLotNumber,
            ConsumedQuantity = consumption.ConsumedQuantity,
            UnitId = consumption.UnitId,
            ConsumedDate = DateTime.Now,
            Notes = consumption.Notes,
            CreatedDate = DateTime.Now
        };

        await _consumptionRepository.AddAsync(consumptionEntity, cancellationToken);
        // Saving here gives consumptionEntity the stored Id returned below; the write still only
        // becomes permanent when the caller commits.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Result<int>.Success(consumptionEntity.Id);
    }

    /// <summary>
    /// Turns a batch's recipe into one consumption DTO per lot to draw from, scaling by the batch's
    /// PlannedQuantity and calling SelectLotsForConsumptionAsync for each recipe line. It writes
    /// nothing and stops at the first line that cannot be covered, returning no partial plan.
    /// </summary>
    private async Task<Result<List<ProductionConsumptionDto>>> BuildConsumptionPlanAsync(int batchId, int warehouseId, CancellationToken cancellationToken)
    {
        var batch = await _context.ProductionBatches
            .Include(b => b.ProductionOrder)
                .ThenInclude(o => o!.BOM)
                    .ThenInclude(bom => bom!.Details)
                        .ThenInclude(d => d.ComponentProduct)
            .Include(b => b.ProductionOrder)
                .ThenInclude(o => o!.BOM)
                    .ThenInclude(bom => bom!.Details)
                        .ThenInclude(d => d.Unit)
            .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);

        if (batch == null)
            return Result<List<ProductionConsumptionDto>>.Failure($"Üretim partisi bulunamadı. ID: {batchId}");

        // The recipe is reached through the batch's production order; a missing order, a missing
        // recipe or a recipe with no lines all give the same failure.
        var bom = batch.ProductionOrder?.BOM;
        if (bom == null || !bom.Details.Any())
            return Result<List<ProductionConsumptionDto>>.Failure("Parti için reçete bulunamadı.");

        var consumptions = new List<ProductionConsumptionDto>();
        // Same scaling as CheckMaterialAvailabilityAsync, but driven by the batch's
        // PlannedQuantity rather than the order's: a batch planned at 200 against a BatchSize of
        // 100 doubles every line.
        var batchMultiplier = bom.BatchSize > 0 ? batch.PlannedQuantity / bom.BatchSize : batch.PlannedQuantity;

        foreach (var detail in bom.Details)
        {
            var requiredQty = detail.Quantity * batchMultiplier * (1 + (detail.ScrapPercentage / 100));

            // Each line selects its lots on its own, from the warehouse passed in and under the
            // current FIFO or expiry strategy.
            var lotsResult = await SelectLotsForConsumptionAsync(detail.ComponentProductId, requiredQty, warehouseId, cancellationToken);
            // The failure message puts the component name in front of the selection error, so the
            // caller sees which material is short.
            if (!lotsResult.IsSuccess)
                return Result<List<ProductionConsumptionDto>>.Failure($"Malzeme yetersiz: {detail.ComponentProduct?.ProductName}. {lotsResult.ErrorMessage}");

            foreach (var lot in lotsResult.Data)
            {
                // Each selected lot becomes one DTO whose ConsumedQuantity is the take amount
                // carried in the lot DTO's AvailableQuantity; with the 30-unit example this yields
                // two entries, of 20 and 10.
                consumptions.Add(new ProductionConsumptionDto
                {
                    ProductionOrderId = batch.ProductionOrderId,
                    ProductionBatchId = batchId,
                    ComponentProductId = detail.ComponentProductId,
                    ComponentProductCode = detail.ComponentProduct?.ProductCode ?? "",
                    ComponentProductName = detail.ComponentProduct?.ProductName ?? "",
                    ConsumedLotNumber = lot.LotNumber,
                    ConsumedQuantity = lot.AvailableQuantity,
                    UnitId = detail.UnitId,
                    UnitCode = detail.Unit?.UnitCode ?? "",
                    ConsumedDate = DateTime.Now,
                    Notes = $"Reçete önerisi - Parti: {batch.BatchNumber}"
                });
            }
        }

        return Result<List<ProductionConsumptionDto>>.Success(consumptions);
    }

    /// <summary>
    /// Records the consumptions in order and stops at the first failure; the earlier ones are
    /// already saved, but they only persist if the caller commits. Each DTO gets its new Id written
    /// back, and the same instances are returned.
    /// </summary>
    private async Task<Result<IEnumerable<ProductionConsumptionDto>>> RecordConsumptionsInternalAsync(IEnumerable<ProductionConsumptionDto> consumptions, CancellationToken cancellationToken)
    {
        var recorded = new List<ProductionConsumptionDto>();

        foreach (var consumptionDto in consumptions)
        {
            var consumptionResult = await RecordConsumptionInternalAsync(consumptionDto, cancellationToken);
            if (!consumptionResult.IsSuccess)
                return Result<IEnumerable<ProductionConsumptionDto>>.Failure(consumptionResult.ErrorMessage);

            consumptionDto.Id = consumptionResult.Data;
            recorded.Add(consumptionDto);
        }

        return Result<IEnumerable<ProductionConsumptionDto>>.Success(recorded);
    }

    /// <summary>
    /// Plans from the recipe and then records the plan; since planning fails before any recording
    /// starts, a shortage on any recipe line leaves the lots untouched.
    /// </summary>
    private async Task<Result<IEnumerable<ProductionConsumptionDto>>> AutoConsumeForBatchInternalAsync(int batchId, int warehouseId, CancellationToken cancellationToken)
    {
        var planResult = await BuildConsumptionPlanAsync(batchId, warehouseId, cancellationToken);
        if (!planResult.IsSuccess)
            return Result<IEnumerable<ProductionConsumptionDto>>.Failure(planResult.ErrorMessage);

        return await RecordConsumptionsInternalAsync(planResult.Data, cancellationToken);
    }

    /// <summary>
    /// Same lot creation as CreateProductionLotAsync without its transaction handling and without
    /// the COMPLETED status check; failures return before anything is added.
    /// </summary>
    private async Task<Result<InventoryLotDto>> CreateProductionLotInternalAsync(int batchId, int warehouseLocationId, CancellationToken cancellationToken)
    {
        var batch = await _context.ProductionBatches
            .Include(b => b.Product)
            .Include(b => b.Unit)
            .Include(b => b.ProductionOrder)
            .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);

        if (batch == null)
            return Result<InventoryLotDto>.Failure($"Üretim partisi bulunamadı. ID: {batchId}");

        if (batch.IsInventoryCreated)
            return Result<InventoryLotDto>.Failure("Bu parti için stok girişi zaten oluşturulmuş.");

        // Same fallback as the public method: GoodQuantity, then ProducedQuantity, then
        // PlannedQuantity, and the first non-null value must be above zero.
        var producedQuantity = batch.GoodQuantity ?? batch.ProducedQuantity ?? batch.PlannedQuantity;
        if (producedQuantity <= 0)
            return Result<InventoryLotDto>.Failure("Üretilen miktar 0 veya negatif olamaz.");

        var location = await _context.WarehouseLocations
            .Include(l => l.Warehouse)
            .FirstOrDefaultAsync(l => l.Id == warehouseLocationId, cancellationToken);

        if (location == null)
            return Result<InventoryLotDto>.Failure($"Depo lokasyonu bulunamadı. ID: {warehouseLocationId}");

        var lot = new InventoryLot
        {
            LotNumber = batch.BatchNumber,
            ProductId = batch.ProductId,
            WarehouseId = location.WarehouseId,
            LocationId = warehouseLocationId,
            ManufacturingDate = batch.ManufacturingDate,
            ExpiryDate = batch.ExpiryDate,
            Quantity = producedQuantity,
            AvailableQuantity = producedQuantity,
            ReservedQuantity = 0,
            QuarantineQuantity = 0,
            UnitId = batch.UnitId,
            QualityStatus = QualityStatus.Pending,
            SourceType = "Production",
            SourceReferenceId = batch.Id,
            ReceivedDate = DateTime.Now,
            CreatedDate = DateTime.Now
        };

        await _lotRepository.AddAsync(lot, cancellationToken);
        // Saving first lets the database assign lot.Id, which the batch refers to below.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var transaction = new InventoryTransaction
        {
            TransactionDate = DateTime.Now,
            TransactionType = InventoryTransactionType.ProductionOutput,
            ProductId = batch.ProductId,
            WarehouseId = location.WarehouseId,
            LotNumber = batch.BatchNumber,
            Quantity = producedQuantity,
            UnitId = batch.UnitId,
            ReferenceType = "ProductionBatch",
            ReferenceId = batch.Id,
            TransactedBy = 0,
            CreatedDate = DateTime.Now
        };

        await _transactionRepository.AddAsync(transaction, cancellationToken);

        // Setting the flag and the lot and location links here, in the caller's transaction,
        // blocks both completion paths from stocking this batch again once it commits.
        batch.IsInventoryCreated = true;
        batch.InventoryLotId = lot.Id;
        batch.WarehouseLocationId = warehouseLocationId;
        await _batchRepository.UpdateAsync(batch, cancellationToken);

        // This save writes the output movement and the batch changes; nothing becomes permanent
        // until the caller commits.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Result<InventoryLotDto>.Success(new InventoryLotDto
        {
            Id = lot.Id,
            WarehouseName = location.Warehouse?.WarehouseName ?? "",
            LocationCode = location.LocationCode,
            ProductCode = batch.Product?.ProductCode ?? "",
            ProductName = batch.Product?.ProductName ?? "",
            LotNumber = lot.LotNumber,
            ManufacturingDate = lot.ManufacturingDate,
            ExpiryDate = lot.ExpiryDate,
            Quantity = lot.Quantity,
            AvailableQuantity = lot.AvailableQuantity,
            ReservedQuantity = lot.ReservedQuantity,
            UnitCode = batch.Unit?.UnitCode ?? "",
            QualityStatus = lot.QualityStatus.ToString()
        });
    }

    #endregion
}
