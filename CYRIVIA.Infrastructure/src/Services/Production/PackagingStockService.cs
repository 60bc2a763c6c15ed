/*
 * Moves packaging orders through stock. It deducts the source semi-finished product from warehouse
 * lots, converting units and costing each lot, and it opens output lots for order lines; it also
 * selects source lots and checks whether enough is available. Each public operation creates its
 * own DbContext from the factory. Write operations open a transaction, let private helpers change
 * tracked lots and add InventoryTransaction rows, then save and commit once, so an early return or
 * an exception stores nothing. Consumption rows are tagged with the order id, and that tag is also
 * how a repeated consumption is detected. The two completion methods resolve a target location and
 * delegate to CreateOutputLotsAsync.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// PackagingStockService - Paketleme emri stok islemleri.
/// Kaynak stok kontrolu, kaynak tuketimi (birim donusumu ve maliyet ile) ve cikti lotu olusturma.
/// Tuketim hareketleri ReferenceType = "PackagingOrder", ReferenceId = PackagingOrder.Id ile yazilir.
/// </summary>
public partial class PackagingStockService : IPackagingStockService
{
    /// <summary>
    /// Each public method creates its own short-lived context from this factory, so no tracked
    /// entities or open transactions are carried between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PackagingStockService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<Result<PackagingCompletionResultDto>> CompletePackagingToHandoffAsync(
        int packagingOrderId,
        int sourceWarehouseId,
        int targetWarehouseId,
        int handedOverBy,
        CancellationToken cancellationToken = default)
    {
        // These parameters are accepted for the interface but do not affect the result. Output
        // lots go to the first active location (by code) of targetWarehouseId.
        _ = (sourceWarehouseId, handedOverBy);
        // Holds the first active location of targetWarehouseId, ordered by LocationCode. When that
        // warehouse has no active location, FirstOrDefaultAsync yields 0 and 0 is passed on as the
        // location id.
        int hedefRaf;
        // This lookup uses its own context, which is disposed before CreateOutputLotsAsync opens
        // another context and transaction, so resolving the location is not part of the
        // lot-creation transaction.
        await using (var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken))
            hedefRaf = await ctx.WarehouseLocations.Where(l => l.IsActive && l.WarehouseId == targetWarehouseId)
                .OrderBy(l => l.LocationCode).Select(l => l.Id).FirstOrDefaultAsync(cancellationToken);

        var result = await CreateOutputLotsAsync(packagingOrderId, hedefRaf, cancellationToken);
        // A success with null Data is also treated as a failure; the fallback text is used only
        // when the inner failure carries no message.
        if (!result.IsSuccess || result.Data is null)
            return Result<PackagingCompletionResultDto>.Failure(result.ErrorMessage ?? "Paketlemeden stoga gecis basarisiz.");

        // Zero lots still counts as success, and the message then says that no stock movement was
        // created instead of reporting an error.
        var adet = result.Data.Count();
        var mesaj = adet > 0
            ? $"{adet} cikti lotu acildi (Serbest Birakilabilir)."
            : "Paketlemeden cikti urunu yok (butun kalemler Fire veya Iptal) — stok hareketi dogmadi.";

        // Only the count of lots reaches the caller, through Message; the lots themselves, the
        // production order fields and second-quantity movement are not set.
        return Result<PackagingCompletionResultDto>.Success(new PackagingCompletionResultDto
        {
            ProductionOrderId = null,
            ProductionOrderNumber = null,
            TargetWarehouseId = targetWarehouseId,
            MoveAsSecondQuantity = false,
            Message = mesaj
        });
    }

    /// <inheritdoc />
    public async Task<Result<PackagingCompletionResultDto>> CompletePackagingWithInventoryAsync(
        int packagingOrderId,
        int sourceWarehouseId,
        int targetLocationId,
        CancellationToken cancellationToken = default)
    {
        _ = targetLocationId;
        // The source warehouse is passed as the target warehouse, so output lots land in the first
        // active location of the warehouse the source came from; targetLocationId is not
        // forwarded.
        return await CompletePackagingToHandoffAsync(packagingOrderId, sourceWarehouseId,
            targetWarehouseId: sourceWarehouseId, handedOverBy: 0, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result<IEnumerable<PackagingConsumptionDto>>> ConsumeSourceMaterialAsync(
        int packagingOrderId,
        int warehouseId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Opened before any read so that lot deductions, new transaction rows and the order
            // update commit together; an early return or exception disposes it uncommitted, which
            // rolls it back.
            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            var order = await ctx.PackagingOrders
                .Include(o => o.SourceProduct)
                .Include(o => o.SourceUnit)
                .FirstOrDefaultAsync(o => o.Id == packagingOrderId, cancellationToken);

            if (order is null)
            {
                return Result<IEnumerable<PackagingConsumptionDto>>.Failure(
                    $"Paketleme emri bulunamadi. ID: {packagingOrderId}");
            }

            // Only Released or InProgress orders may consume; Draft, Planned, Completed, Closed
            // and Cancelled orders are rejected here.
            if (order.Status != PackagingOrderStatus.InProgress && order.Status != PackagingOrderStatus.Released)
            {
                return Result<IEnumerable<PackagingConsumptionDto>>.Failure(
                    $"Paketleme emri uygun durumda degil. Durum: {order.Status}");
            }

            // Source already consumed for this order is not deducted a second time.
            if (await ctx.Set<InventoryTransaction>().AnyAsync(t =>
                    t.ReferenceType == "PackagingOrder" &&
                    t.ReferenceId == order.Id &&
                    t.ProductId == order.SourceProductId &&
                    t.TransactionType == InventoryTransactionType.ProductionConsumption, cancellationToken))
            {
                // The check matches the ReferenceType, ReferenceId and TransactionType that
                // KaynakTuketAsync writes, so any earlier consumption row for this order's source
                // product blocks a second run.
                return Result<IEnumerable<PackagingConsumptionDto>>.Failure(
                    "Bu emir icin kaynak tuketimi zaten yapilmis.");
            }

            // Units are loaded once and handed down so that each lot's conversion and every
            // unit-code lookup run in memory.
            var allUnits = await ctx.Units.AsNoTracking().ToListAsync(cancellationToken);
            // The actual quantity takes priority over the planned one when it has been entered. A
            // user id of 0 is written as TransactedBy.
            var tuketim = await KaynakTuketAsync(ctx, order, warehouseId, 0, DateTime.Now, allUnits, cancellationToken,
                stratejiyeUy: true, istenenMiktar: order.ActualSourceQuantity > 0
                    ? order.ActualSourceQuantity
                    : order.PlannedSourceQuantity);
            // Nothing has been saved at this point; the lot changes made in memory are discarded
            // with the context.
            if (!tuketim.IsSuccess)
                return Result<IEnumerable<PackagingConsumptionDto>>.Failure(tuketim.ErrorMessage ?? "Tüketim kaydedilemedi");

            // On success KaynakTuketAsync has covered the whole requested quantity in the order's
            // source unit, so for example planned 100 with no actual entered sets the actual
            // quantity to 100.
            order.ActualSourceQuantity = tuketim.Data!.Miktar;

            // One save persists the lot deductions, the new transaction rows and the order change,
            // all tracked by this context.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result<IEnumerable<PackagingConsumptionDto>>.Success(tuketim.Data.Satirlar);
        }
        catch (Exception ex)
        {
            // Any exception, including one from SaveChangesAsync or CommitAsync, is returned as a
            // failure, and the uncommitted work is rolled back when the transaction is disposed.
            return Result<IEnumerable<PackagingConsumptionDto>>.Failure($"Tüketim kaydedilemedi: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<IEnumerable<InventoryLotDto>>> CreateOutputLotsAsync(
        int packagingOrderId,
        int warehouseLocationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Lot creation and line updates are saved and committed together; a failure leaves no
            // output lots behind.
            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // Lines are loaded with their target product and unit so that CiktiLotlariOlusturAsync
            // has them without further queries.
            var order = await ctx.PackagingOrders
                .Include(o => o.Lines)
                    .ThenInclude(l => l.TargetProduct)
                .Include(o => o.Lines)
                    .ThenInclude(l => l.Unit)
                .FirstOrDefaultAsync(o => o.Id == packagingOrderId, cancellationToken);

            if (order is null)
            {
                return Result<IEnumerable<InventoryLotDto>>.Failure(
                    $"Paketleme emri bulunamadi. ID: {packagingOrderId}");
            }

            // The value passed is handed on as a warehouse location id.
            var sonuc = await CiktiLotlariOlusturAsync(ctx, order, warehouseLocationId, DateTime.Now, cancellationToken);
            if (!sonuc.IsSuccess)
                return Result<IEnumerable<InventoryLotDto>>.Failure(sonuc.ErrorMessage ?? "Çıktı lotları olusturulamadi");

            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            // LotIdleriniEsle is called only after the save, once the new lots have their
            // store-assigned keys.
            return Result<IEnumerable<InventoryLotDto>>.Success(LotIdleriniEsle(sonuc.Data!));
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<InventoryLotDto>>.Failure($"Çıktı lotları olusturulamadi: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<InventoryLotDto>> CreateLineOutputLotAsync(
        int lineId,
        int warehouseLocationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // The parent order is included because its OrderNumber is handed to the lot writer.
            var line = await ctx.PackagingOrderLines
                .Include(l => l.PackagingOrder)
                .Include(l => l.TargetProduct)
                .Include(l => l.Unit)
                .FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken);

            if (line is null)
            {
                return Result<InventoryLotDto>.Failure(
                    $"Paketleme kalemi bulunamadi. ID: {lineId}");
            }

            // Stops a second stock entry for a line that has already been processed.
            if (line.IsInventoryProcessed)
            {
                return Result<InventoryLotDto>.Failure(
                    "Bu kalem icin stok girisi zaten olusturulmus.");
            }

            // A zero or negative actual quantity would open an empty or negative lot, so it is
            // refused before any lookup of the location.
            if (line.ActualQuantity <= 0)
            {
                return Result<InventoryLotDto>.Failure(
                    "Gerçeklesen miktar 0 veya negatif olamaz.");
            }

            // The location is loaded with its Warehouse so that navigation is available to
            // KalemLotuYaz.
            var warehouseLocation = await ctx.WarehouseLocations
                .Include(l => l.Warehouse)
                .FirstOrDefaultAsync(l => l.Id == warehouseLocationId, cancellationToken);

            if (warehouseLocation is null)
            {
                return Result<InventoryLotDto>.Failure(
                    $"Depo lokasyonu bulunamadi. ID: {warehouseLocationId}");
            }

            // One timestamp is captured and passed down, so everything written for this line
            // carries the same time.
            var now = DateTime.Now;
            var yazim = KalemLotuYaz(ctx, line, line.PackagingOrder.OrderNumber, warehouseLocation, now);

            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            // The lot's key is filled in by SaveChangesAsync, so the DTO id can be copied only
            // after the save.
            yazim.Dto.Id = yazim.Lot.Id;

            return Result<InventoryLotDto>.Success(yazim.Dto);
        }
        catch (Exception ex)
        {
            return Result<InventoryLotDto>.Failure($"Stok girisi olusturulamadi: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<IEnumerable<InventoryLotDto>>> SelectLotsForSourceAsync(
        int productId,
        decimal requiredQuantity,
        int warehouseId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Read-only selection: non-deleted lots of the product in the warehouse with stock
            // available, earliest expiry first, undated lots last (null becomes
            // DateTime.MaxValue), ties by creation date.
            var availableLots = await (from lot in ctx.InventoryLots
                                       where lot.ProductId == productId
                                       && lot.WarehouseId == warehouseId
                                       && lot.AvailableQuantity > 0 && !lot.IsDeleted
                                       orderby lot.ExpiryDate ?? DateTime.MaxValue, lot.CreatedDate
                                       select lot).ToListAsync(cancellationToken);

            decimal totalAvailable = availableLots.Sum(l => l.AvailableQuantity);
            // The whole request fails when the total falls short; no partial selection is
            // returned.
            if (totalAvailable < requiredQuantity)
            {
                // The unit code in the message comes from the first non-deleted unit row the query
                // returns, not from the lots.
                var unit = await ctx.Units.AsNoTracking().FirstOrDefaultAsync(u => !u.IsDeleted, cancellationToken);
                return Result<IEnumerable<InventoryLotDto>>.Failure(
                    $"Yetersiz stok: {totalAvailable:N3} {unit?.UnitCode ?? string.Empty} mevcut, {requiredQuantity:N3} gerekli.");
            }

            decimal remaining = requiredQuantity;
            var selectedLots = new List<InventoryLotDto>();

            // Greedy fill in sorted order; for example required 10 with lots of 4 and 8 takes 4
            // from the first and 6 from the second, then stops.
            foreach (var lot in availableLots)
            {
                // With requiredQuantity 0 or less the loop exits at once and an empty list is
                // returned as success.
                if (remaining <= 0) break;

                decimal takeQty = Math.Min(lot.AvailableQuantity, remaining);

                // Quantity is the amount to take from this lot, not its stock; it is in the lot's
                // own unit, no conversion happens, and nothing is deducted or reserved.
                var dto = new InventoryLotDto
                {
                    Id = lot.Id,
                    LotNumber = lot.LotNumber,
                    ProductId = lot.ProductId,
                    ProductCode = lot.Product?.ProductCode,
                    ProductName = lot.Product?.ProductName,
                    WarehouseId = lot.WarehouseId,
                    WarehouseName = lot.Warehouse?.WarehouseName,
                    Quantity = takeQty,
                    UnitId = lot.UnitId,
                    UnitCode = lot.Unit?.UnitCode,
                    ProductionDate = lot.ManufacturingDate,
                    ExpiryDate = lot.ExpiryDate,
                    Status = lot.QualityStatus.ToString(),
                    CreatedDate = lot.CreatedDate
                };

                selectedLots.Add(dto);
                remaining -= takeQty;
            }

            return Result<IEnumerable<InventoryLotDto>>.Success(selectedLots);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<InventoryLotDto>>.Failure($"Lot secimi basarisiz: {ex.Message}");
        }
    }

    /// <summary>GetSourceMaterialAvailabilityAsync ile aynı kontrol (kaynak lotların kullanılabilir toplamı).</summary>
    public Task<Result<SourceMaterialAvailabilityDto>> CheckSourceAvailabilityAsync(
        int packagingOrderId,
        int warehouseId,
        CancellationToken cancellationToken = default)
        => GetSourceMaterialAvailabilityAsync(packagingOrderId, warehouseId, cancellationToken);

    // ------------- Ic yardimcilar -------------

    private static decimal NetWeightKg(Product? product)
        => product?.NetWeight is > 0 ? product.NetWeight.Value / 1000m : 0;

    /// <summary>Paketleme emri durumunun ekranda gosterilen adi.</summary>
    private static string DurumAdi(PackagingOrderStatus durum) => durum switch
    {
        PackagingOrderStatus.Draft => "Taslak",
        PackagingOrderStatus.Planned => "Planlandı",
        PackagingOrderStatus.Released => "Serbest Bırakıldı",
        PackagingOrderStatus.InProgress => "Devam Ediyor",
        PackagingOrderStatus.Completed => "Tamamlandı",
        PackagingOrderStatus.Closed => "Kapatıldı",
        PackagingOrderStatus.Cancelled => "İptal",
        _ => durum.ToString()
    };

    /// <summary>
    /// Lottan miktar duser: once kullanilabilir miktardan, kalan kisim rezerve miktardan.
    /// </summary>
    private static void LottanDus(InventoryLot lot, decimal miktar)
    {
        // Zero or negative amounts leave the lot untouched.
        if (miktar <= 0)
            return;

        // Total quantity is floored at 0, so over-deduction cannot make it negative.
        lot.Quantity = Math.Max(0m, lot.Quantity - miktar);

        // Example: Quantity 7, available 3, reserved 4, deduct 5 gives Quantity 2, available 0,
        // and the remaining 2 taken from reserved, leaving 2; the outer Max stops a negative
        // available value from increasing it.
        var kullanilabilirden = Math.Max(0m, Math.Min(miktar, lot.AvailableQuantity));
        lot.AvailableQuantity -= kullanilabilirden;

        var rezervden = miktar - kullanilabilirden;
        // Reserved is reduced by at most what it holds; any excess beyond available plus reserved
        // only lowers Quantity.
        if (rezervden > 0 && lot.ReservedQuantity > 0)
            lot.ReservedQuantity -= Math.Min(rezervden, lot.ReservedQuantity);
    }

    /// <summary>
    /// Kaynak yarimamulu lotlardan tuketir; her lot icin kaynak biriminden lot birimine donusum yapar,
    /// tuketim hareketlerini ve maliyetini yazar.
    /// </summary>
    private static async Task<Result<KaynakTuketimSonucu>> KaynakTuketAsync(
        CyriviaDbContext ctx,
        PackagingOrder order,
        int sourceWarehouseId,
        int transactedBy,
        DateTime now,
        List<Unit> allUnits,
        CancellationToken ct,
        bool stratejiyeUy = false,
        decimal? istenenMiktar = null)
    {
        // Without a requested amount the planned quantity is used; required is expressed in the
        // order's source unit.
        var required = istenenMiktar ?? order.PlannedSourceQuantity;
        // Falls back to an empty code when the unit is missing; the code is used only in messages
        // and as a DTO fallback.
        var srcUnitCode = allUnits.FirstOrDefault(u => u.Id == order.SourceUnitId)?.UnitCode ?? string.Empty;

        // Lots are tracked, so LottanDus changes are persisted by the caller's SaveChangesAsync;
        // with stratejiyeUy they come earliest expiry first.
        var lots = await KaynakLotlariAsync(ctx, order.SourceProductId, sourceWarehouseId, stratejiyeUy, ct);
        var conversions = await ctx.ProductUnitConversions
            .AsNoTracking()
            .Where(c => c.ProductId == order.SourceProductId && !c.IsDeleted)
            .ToListAsync(ct);

        // Lot basina: 1 kaynak birimi = kac lot birimi
        var lotFaktor = new Dictionary<int, decimal>();
        // Example: source counted in boxes, lot kept in pieces with 12 pieces per box gives a
        // factor of 12.
        foreach (var lot in lots)
        {
            if (lot.UnitId == order.SourceUnitId)
            {
                lotFaktor[lot.Id] = 1m;
                continue;
            }

            var faktor = UnitConversionHelper.Convert(1m, order.SourceUnitId, lot.UnitId, conversions, allUnits);
            // A null or non-positive factor fails the whole consumption before any lot is touched,
            // even when other lots alone would cover the need.
            if (faktor is not > 0)
            {
                var lotUnitCode = allUnits.FirstOrDefault(u => u.Id == lot.UnitId)?.UnitCode ?? lot.UnitId.ToString();
                return Result<KaynakTuketimSonucu>.Failure(
                    $"Birim dönüşümü tanımsız: kaynak yarımamul için {srcUnitCode}→{lotUnitCode}. " +
                    "Paketleme yapılamaz — Ana Veri > Birim Dönüşümleri ekranından tanımlayın.");
            }

            lotFaktor[lot.Id] = faktor.Value;
        }

        // Availability in source units: 30 pieces at factor 12 count as 2.5 boxes.
        var mevcut = lots.Sum(l => l.AvailableQuantity / lotFaktor[l.Id]);
        // On a shortage the failure text is built by EnsurePackagingSourceUnitCoveredAsync from
        // the available and required figures.
        if (mevcut < required)
        {
            return Result<KaynakTuketimSonucu>.Failure(
                await EnsurePackagingSourceUnitCoveredAsync(ctx, order, sourceWarehouseId, srcUnitCode,
                    mevcut, required, conversions, allUnits, ct));
        }

        var satirlar = new List<PackagingConsumptionDto>();
        var kalan = required;
        var toplamMaliyet = 0m;

        // Example: required 4 boxes, lot A 30 pieces at factor 12, lot B 10 boxes at factor 1: A
        // yields 2.5 boxes (30 pieces), B yields 1.5 boxes, and kalan reaches 0.
        foreach (var lot in lots)
        {
            if (kalan <= 0) break;

            var faktor = lotFaktor[lot.Id];
            // alinan is in source units and capped by what is still needed; lotMiktari converts it
            // back to lot units for the deduction, the transaction and the cost.
            var alinan = Math.Min(lot.AvailableQuantity / faktor, kalan);
            if (alinan <= 0) continue;

            var lotMiktari = alinan * faktor;
            LottanDus(lot, lotMiktari);
            kalan -= alinan;

            // Cost is the lot-unit quantity times the lot's UnitCost; a missing cost counts as 0
            // in the running total.
            var maliyet = lotMiktari * lot.UnitCost.GetValueOrDefault();
            toplamMaliyet += maliyet;

            // Quantity is negative because stock leaves; TotalCost stays null when the lot has no
            // cost, while the DTO below records 0.
            ctx.Set<InventoryTransaction>().Add(new InventoryTransaction
            {
                TransactionDate = now,
                TransactionType = InventoryTransactionType.ProductionConsumption,
                ProductId = order.SourceProductId,
                WarehouseId = sourceWarehouseId,
                LotNumber = lot.LotNumber,
                Quantity = -lotMiktari,
                UnitId = lot.UnitId,
                ReferenceType = "PackagingOrder",
                ReferenceId = order.Id,
                TransactedBy = transactedBy,
                CreatedDate = now,
                UnitCost = lot.UnitCost,
                TotalCost = lot.UnitCost.HasValue ? -maliyet : null
            });

            // One consumption line per lot touched; the unit code falls back to the source unit
            // code when the lot's unit is not found.
            satirlar.Add(new PackagingConsumptionDto
            {
                PackagingOrderId = order.Id,
                SourceProductId = order.SourceProductId,
                SourceProductCode = order.SourceProduct?.ProductCode ?? string.Empty,
                SourceProductName = order.SourceProduct?.ProductName ?? string.Empty,
                ConsumedLotNumber = lot.LotNumber,
                ConsumedQuantity = lotMiktari,
                UnitId = lot.UnitId,
                UnitCode = allUnits.FirstOrDefault(u => u.Id == lot.UnitId)?.UnitCode ?? srcUnitCode,
                ConsumedDate = now,
                UnitCost = lot.UnitCost,
                TotalCost = maliyet
            });
        }

        // The result carries the required quantity in source units rather than a sum of lot
        // quantities, which may be in differing units.
        return Result<KaynakTuketimSonucu>.Success(new KaynakTuketimSonucu(satirlar, required, toplamMaliyet));
    }

    /// <summary>Kaynak urunun depodaki kullanilabilir lotlari.</summary>
    private static Task<List<InventoryLot>> KaynakLotlariAsync(
        CyriviaDbContext ctx, int productId, int warehouseId, bool stratejiyeUy, CancellationToken ct)
    {
        // Only lots of the product in the given warehouse with positive available quantity are
        // returned.
        var query = ctx.InventoryLots
            .Where(l => l.ProductId == productId && l.WarehouseId == warehouseId && l.AvailableQuantity > 0);
        // With stratejiyeUy lots run earliest expiry first, undated last, then by creation date;
        // otherwise strictly oldest created first, ignoring expiry.
        query = stratejiyeUy
            ? query.OrderBy(l => l.ExpiryDate ?? DateTime.MaxValue).ThenBy(l => l.CreatedDate)
            : query.OrderBy(l => l.CreatedDate);
        return query.ToListAsync(ct);
    }
}
