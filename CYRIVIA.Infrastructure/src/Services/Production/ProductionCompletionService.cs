/*
 * Completes a production order in one call through the order and stock services plus direct reads
 * and writes on its own context. CompleteOrderAsync checks the order and starts it if it is only
 * released. It then opens a batch for the produced quantity, frees the order's reservations,
 * builds an explicit consumption list when actual quantities were entered, and hands batch
 * completion to the stock service. On success it stamps the batch and order lines and completes
 * the order; on failure it deletes the batch and restores the freed reservations. Each step relies
 * on what the previous one saved, so the order of calls matters.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Üretim emrinin tek adımda tamamlanması: serbest bırakılmış emir başlatılır, üretilen miktar için
/// bir parti açılır, parti reçeteye göre kaynak depodan hammadde tüketip hedef rafta mamul lotu
/// oluşturur (ProductionStockService), parti ve emir tamamlanır. Emrin kendi rezervi tüketimden önce
/// çözülür. Tüketim veya lot başarısız olursa açılan parti silinir, rezerv geri yazılır ve emir devam
/// eder durumda kalır.
/// </summary>
public class ProductionCompletionService : IProductionCompletionService
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory; the order and stock
    /// services are not given that context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IProductionOrderService _orderService;
    private readonly IProductionStockService _stockService;
    /// <summary>
    /// Optional; every log call goes through ?. so a null logger just skips logging.
    /// </summary>
    private readonly ILogger<ProductionCompletionService>? _logger;

    public ProductionCompletionService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IProductionOrderService orderService,
        IProductionStockService stockService,
        ILogger<ProductionCompletionService>? logger = null)
    {
        _contextFactory = contextFactory;
        _orderService = orderService;
        _stockService = stockService;
        _logger = logger;
    }

    public async Task<Result<ProductionCompletionResultDto>> CompleteOrderAsync(int productionOrderId, decimal producedQuantity,
        int sourceWarehouseId, int targetLocationId, CancellationToken cancellationToken = default)
    {
        // Zero or negative quantities are rejected before any database work, since this value
        // becomes the batch plan, the produced and good quantity, and the multiplier for pro-rata
        // consumption.
        if (producedQuantity <= 0)
            return Result<ProductionCompletionResultDto>.Failure("Üretilen miktar sıfırdan büyük olmalı.");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Read without tracking: only the status, ProductId, UnitId, PlannedQuantity and
        // OrderNumber are used, and the status is not re-read after StartOrderAsync changes it.
        var order = await context.ProductionOrders.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == productionOrderId, cancellationToken);
        if (order == null)
            return Result<ProductionCompletionResultDto>.Failure($"Üretim emri bulunamadı. ID: {productionOrderId}");
        // Any status other than these two fails here, before a batch is opened or a reservation is
        // touched.
        if (order.Status is not (ProductionStatus.Released or ProductionStatus.InProgress))
            return Result<ProductionCompletionResultDto>.Failure(
                $"Yalnız serbest bırakılmış veya devam eden üretim emri tamamlanabilir (durum: {order.Status}).");

        // A released order is started first; if starting fails, nothing has been written yet and
        // the service's error is passed through.
        if (order.Status == ProductionStatus.Released)
        {
            var basla = await _orderService.StartOrderAsync(productionOrderId, cancellationToken);
            if (!basla.IsSuccess)
                return Result<ProductionCompletionResultDto>.Failure(basla.ErrorMessage ?? "Üretim emri başlatılamadı.");
        }

        // The batch is planned at the produced quantity, dated today and placed on the target
        // location; its Id drives the completion call and the rollback below.
        var parti = await _orderService.AddBatchAsync(productionOrderId, new CreateProductionBatchDto
        {
            ProductionOrderId = productionOrderId,
            ProductId = order.ProductId,
            PlannedQuantity = producedQuantity,
            UnitId = order.UnitId,
            ManufacturingDate = DateTime.Today,
            WarehouseLocationId = targetLocationId
        }, cancellationToken);
        if (!parti.IsSuccess || parti.Data == null)
            return Result<ProductionCompletionResultDto>.Failure(parti.ErrorMessage ?? "Üretim partisi açılamadı.");
        var partiId = parti.Data.Id;

        // Emrin serbest bırakmada aldığı kendi rezervi tüketimden önce çözülür (tüketim rezervesiz
        // miktardan düşer); tamamlama olmazsa geri yazılır.
        var rezervler = await ProductionOrderService.RezervleriCozAsync(context, productionOrderId, cancellationToken);
        // Saved at once because the stock service does not receive this context; the returned
        // reservation entities stay tracked so the failure path can revert them.
        await context.SaveChangesAsync(cancellationToken);

        // Üretim Emri Satırları'nda gerçekleşen sarf girildiyse reçete önerisi yerine o tüketilir;
        // girilmeyen satır, planının üretilen miktara düşen payı kadar.
        var satirlar = await context.ProductionOrderLines
            .Where(l => l.ProductionOrderId == productionOrderId && !l.IsDeleted).ToListAsync(cancellationToken);
        var sarfSatirlari = satirlar.Where(l => l.LineType is ProductionLineType.Raw or ProductionLineType.PackagingConsumption).ToList();
        List<ProductionConsumptionDto>? girilen = null;
        Result<ProductionCompletionResultDto>? sonuc = null;
        // An explicit list is built only when at least one consumption line has ActualQuantity;
        // otherwise girilen stays null and the stock service is called with null.
        if (sarfSatirlari.Any(l => l.ActualQuantity != null))
        {
            girilen = new();
            foreach (var s in sarfSatirlari)
            {
                // A line without an actual quantity takes its plan scaled by produced over
                // planned: plan 50, order planned 100 and produced 40 give 50 × 40 / 100 = 20.
                var miktar = s.ActualQuantity ?? s.PlannedQuantity * producedQuantity / order.PlannedQuantity;
                if (miktar <= 0) continue;
                // Lots are picked from the source warehouse for the whole line quantity; each
                // returned lot's AvailableQuantity is recorded as the amount consumed from it.
                var lotlar = await _stockService.SelectLotsForConsumptionAsync(s.ProductId, miktar, sourceWarehouseId, cancellationToken);
                // The first failed selection stops the loop and sets sonuc, so the ??= below skips
                // batch completion and control goes straight to rollback.
                if (!lotlar.IsSuccess) { sonuc = Result<ProductionCompletionResultDto>.Failure(lotlar.ErrorMessage ?? "Lot seçilemedi."); break; }
                girilen.AddRange(lotlar.Data!.Select(l => new ProductionConsumptionDto
                {
                    ComponentProductId = s.ProductId, ConsumedLotNumber = l.LotNumber, ConsumedQuantity = l.AvailableQuantity, UnitId = s.UnitId
                }));
            }
        }

        sonuc ??= await _stockService.CompleteBatchWithInventoryAsync(partiId, sourceWarehouseId, targetLocationId, girilen, cancellationToken);
        // Loaded tracked after the completion call, because it is needed both for removal on
        // failure and for stamping quantities on success.
        var batch = await context.ProductionBatches.FirstAsync(b => b.Id == partiId, cancellationToken);
        if (!sonuc.IsSuccess || sonuc.Data == null)
        {
            // Rollback deletes the batch, clears ReleasedDate on every reservation freed above and
            // adds its quantity back to the lot's ReservedQuantity; a lot that can no longer be
            // found is skipped.
            context.ProductionBatches.Remove(batch);
            foreach (var r in rezervler)
            {
                r.ReleasedDate = null;
                if (await context.InventoryLots.FindAsync(new object[] { r.InventoryLotId }, cancellationToken) is { } lot)
                    lot.ReservedQuantity += r.Quantity;
            }
            await context.SaveChangesAsync(cancellationToken);
            return Result<ProductionCompletionResultDto>.Failure(sonuc.ErrorMessage ?? "Üretim partisi tamamlanamadı.");
        }

        batch.ProducedQuantity = producedQuantity;
        // A GoodQuantity that is already set is kept; otherwise the whole produced quantity counts
        // as good.
        batch.GoodQuantity ??= producedQuantity;
        batch.Status = "COMPLETED";
        // Satırlara gerçekleşen yazılır: sarf satırı tüketilen miktar, çıktı satırı üretilen miktar.
        foreach (var s in satirlar.Where(l => l.LineType != ProductionLineType.Scrap))
        {
            // A consumption line gets the total consumed for its product across all lots, so 30 +
            // 15 from two lots gives 45; other non-scrap lines get the produced quantity, and
            // scrap lines are left unchanged.
            s.ActualQuantity = sarfSatirlari.Contains(s)
                ? sonuc.Data.Consumptions.Where(c => c.ComponentProductId == s.ProductId).Sum(c => c.ConsumedQuantity)
                : producedQuantity;
            s.IsInventoryProcessed = true;
        }
        await context.SaveChangesAsync(cancellationToken);

        // The order is completed only after the batch and line figures have been saved.
        var tamam = await _orderService.CompleteOrderAsync(productionOrderId, null, cancellationToken);
        if (!tamam.IsSuccess)
            return Result<ProductionCompletionResultDto>.Failure(tamam.ErrorMessage ?? "Üretim emri tamamlanamadı.");

        _logger?.LogInformation("Üretim emri tamamlandı: {OrderNumber}, lot {Lot}", order.OrderNumber, sonuc.Data.CreatedLotNumber);
        return Result<ProductionCompletionResultDto>.Success(sonuc.Data);
    }
}
