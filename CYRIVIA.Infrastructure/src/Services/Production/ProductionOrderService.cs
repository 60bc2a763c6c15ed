/*
 * Manages production orders through their whole life: reading them with their product, recipe,
 * unit, line, routing and batches; creating them with a generated order number, an optional lot
 * number, and lines built from the recipe; and moving them between Planned, Released, InProgress,
 * Completed and Cancelled. Every public method opens its own context from the factory. Every
 * writing method wraps its work in one transaction, which commits only after the audit call and
 * the final save. Releasing an order reserves raw-material stock from inventory lots in expiry
 * order. Cancelling, completing or going back to Planned frees those reservations through
 * RezervleriCozAsync. Errors come back as failed Results.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Üretim Emri Servisi
/// </summary>
public class ProductionOrderService : IProductionOrderService
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory, so no tracked entity
    /// survives from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<ProductionOrderService> _logger;

    /// <summary>
    /// Sıra numarası üretimini seri hâle getirir — eş zamanlı iki istek aynı
    /// numarayı hesaplamasın diye SemaphoreSlim(1,1).
    /// </summary>
    private static readonly SemaphoreSlim _orderNumberLock = new(1, 1);

    public ProductionOrderService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<ProductionOrderService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    #region Üretim Emri Sorguları

    /// <summary>
    /// ID'ye göre üretim emri getirir
    /// </summary>
    public async Task<Result<ProductionOrderDto>> GetOrderByIdAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        // Any exception, including a cancellation, is turned into a failed Result carrying its
        // message, and nothing is thrown to the caller; the other public methods follow the same
        // pattern.
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // GetOrderQuery reads without tracking and with all navigations included, so the
            // entity is only used for mapping. An unknown id gives a failure, not a successful
            // null.
            var order = await GetOrderQuery(ctx)
                .FirstOrDefaultAsync(o => o.Id == id, cancellationToken);

            if (order == null)
            {
                return Result<ProductionOrderDto>.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            return Result<ProductionOrderDto>.Success(MapToDto(order));
        }
        catch (Exception ex)
        {
            return Result<ProductionOrderDto>.Failure($"Üretim emri getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emri numarasına göre getirir
    /// </summary>
    public async Task<Result<ProductionOrderDto>> GetOrderByNumberAsync(
        string orderNumber,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Matches the whole order number exactly, unlike the list filter, which accepts any
            // substring.
            var order = await GetOrderQuery(ctx)
                .FirstOrDefaultAsync(o => o.OrderNumber == orderNumber, cancellationToken);

            if (order == null)
            {
                return Result<ProductionOrderDto>.Failure($"Üretim emri bulunamadı. Numara: {orderNumber}");
            }

            return Result<ProductionOrderDto>.Success(MapToDto(order));
        }
        catch (Exception ex)
        {
            return Result<ProductionOrderDto>.Failure($"Üretim emri getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emirlerini filtreli getirir (sayfalı)
    /// </summary>
    public async Task<Result<PagedResult<ProductionOrderDto>>> GetOrdersAsync(
        ProductionOrderFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var query = GetOrderQuery(ctx);

            // Each filter that is set narrows the query further, so all set filters must hold
            // together; unset ones add no condition.
            if (filter.ProductId.HasValue)
            {
                query = query.Where(o => o.ProductId == filter.ProductId.Value);
            }

            if (filter.ProductionLineId.HasValue)
            {
                query = query.Where(o => o.ProductionLineId == filter.ProductionLineId.Value);
            }

            if (filter.Status.HasValue)
            {
                query = query.Where(o => o.Status == filter.Status.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.OrderNumber))
            {
                // Substring match: a fragment such as a four-digit sequence finds every order
                // number that contains it.
                query = query.Where(o => o.OrderNumber.Contains(filter.OrderNumber));
            }

            // Both planned-start bounds are inclusive; either one can be given alone for an
            // open-ended range.
            if (filter.PlannedStartFrom.HasValue)
            {
                query = query.Where(o => o.PlannedStartDate >= filter.PlannedStartFrom.Value);
            }

            if (filter.PlannedStartTo.HasValue)
            {
                query = query.Where(o => o.PlannedStartDate <= filter.PlannedStartTo.Value);
            }

            if (filter.Priority.HasValue)
            {
                query = query.Where(o => o.Priority == filter.Priority.Value);
            }

            // The total is counted on the filtered query before paging, so the paged result can
            // report how many rows exist overall.
            var totalCount = await query.CountAsync(cancellationToken);

            // Newest orders come first. Page N skips (N-1) pages: PageNumber 3 with PageSize 20
            // skips 40 rows and returns rows 41 to 60.
            var orders = await query
                .OrderByDescending(o => o.CreatedDate)
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToListAsync(cancellationToken);

            var result = new PagedResult<ProductionOrderDto>(
                orders.Select(MapToDto).ToList(),
                totalCount,
                filter.PageNumber,
                filter.PageSize);

            return Result<PagedResult<ProductionOrderDto>>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<PagedResult<ProductionOrderDto>>.Failure($"Üretim emirleri getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Ürüne göre üretim emirlerini getirir
    /// </summary>
    public async Task<Result<IEnumerable<ProductionOrderDto>>> GetOrdersByProductAsync(
        int productId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Not paged: every order for the product is returned, newest first.
            var orders = await GetOrderQuery(ctx)
                .Where(o => o.ProductId == productId)
                .OrderByDescending(o => o.CreatedDate)
                .ToListAsync(cancellationToken);

            return Result<IEnumerable<ProductionOrderDto>>.Success(orders.Select(MapToDto));
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<ProductionOrderDto>>.Failure($"Üretim emirleri getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim hattındaki aktif emirleri getirir
    /// </summary>
    public async Task<Result<IEnumerable<ProductionOrderDto>>> GetActiveOrdersByLineAsync(
        int productionLineId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Active here means Planned, Released or InProgress; Completed and Cancelled orders
            // are left out.
            var activeStatuses = new List<ProductionStatus>
            {
                ProductionStatus.Planned,
                ProductionStatus.Released,
                ProductionStatus.InProgress
            };

            // The lowest Priority value comes first, and ties are broken by the earlier planned
            // start.
            var orders = await GetOrderQuery(ctx)
                .Where(o => o.ProductionLineId == productionLineId && activeStatuses.Contains(o.Status))
                .OrderBy(o => o.Priority)
                .ThenBy(o => o.PlannedStartDate)
                .ToListAsync(cancellationToken);

            return Result<IEnumerable<ProductionOrderDto>>.Success(orders.Select(MapToDto));
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<ProductionOrderDto>>.Failure($"Aktif üretim emirleri getirilirken hata: {ex.Message}");
        }
    }

    #endregion

    #region Üretim Emri İşlemleri

    /// <summary>
    /// Yeni üretim emri oluşturur
    /// </summary>
    public async Task<Result<ProductionOrderDto>> CreateOrderAsync(
        CreateProductionOrderDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The transaction spans both saves below. Returning or throwing before CommitAsync
            // disposes it uncommitted, so the order row from the first save is not kept without
            // its lines.
            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // Ürün kontrolü
            var product = await ctx.Products.FindAsync(new object[] { dto.ProductId }, cancellationToken);
            // The product must exist; its name is also used later in the audit text.
            if (product == null)
            {
                return Result<ProductionOrderDto>.Failure($"Ürün bulunamadı. ID: {dto.ProductId}");
            }

            // Reçete kontrolü
            var bom = await ctx.BillOfMaterials
                .Include(b => b.Details)
                .Include(b => b.Outputs)
                .FirstOrDefaultAsync(b => b.Id == dto.BOMId, cancellationToken);

            // The recipe is loaded with its details and outputs because SatirlariYaz builds raw
            // lines and planned outputs from them.
            if (bom == null)
            {
                return Result<ProductionOrderDto>.Failure($"Reçete bulunamadı. ID: {dto.BOMId}");
            }

            // Lot numarası verilmemişse, emrin grubundan (kısa kod + gün) + vardiya harfiyle üret.
            var lotNumber = dto.LotNumber;
            // A lot number is generated only when none was given and the order has a positive
            // group id; the pattern `is > 0` is false for null. If the group has no short code,
            // the lot number stays as given, which may be blank or null.
            if (string.IsNullOrWhiteSpace(lotNumber) && dto.ProductionGroupId is > 0)
            {
                var kisaKod = await ctx.ProductionGroups.AsNoTracking()
                    .Where(g => g.Id == dto.ProductionGroupId!.Value)
                    .Select(g => g.ShortCode)
                    .FirstOrDefaultAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(kisaKod))
                {
                    // ResolveShiftLetterAsync receives the shift id and planned start date.
                    // LotNumberGenerator.Generate then combines its result with the group's short
                    // code and the same date.
                    var harf = await Helpers.ProductionLotHelper.ResolveShiftLetterAsync(
                        ctx, dto.ShiftId, dto.PlannedStartDate);
                    lotNumber = Helpers.LotNumberGenerator.Generate(kisaKod, dto.PlannedStartDate, harf);
                }
            }

            // Üretim emri numarası üret
            var orderNumberResult = await GenerateOrderNumberAsync(ctx, cancellationToken);
            // The number is computed under the static lock but not saved there, so it can still
            // collide with another insert; the save loop below handles that case.
            if (!orderNumberResult.IsSuccess)
            {
                return Result<ProductionOrderDto>.Failure(orderNumberResult.ErrorMessage!);
            }

            // Üretim emri oluştur
            var order = new ProductionOrder
            {
                OrderNumber = orderNumberResult.Data!,
                OrderType = dto.OrderType,
                ProductId = dto.ProductId,
                BOMId = dto.BOMId,
                PlannedQuantity = dto.PlannedQuantity,
                UnitId = dto.UnitId,
                ProductionLineId = dto.ProductionLineId,
                RoutingId = dto.RoutingId,
                PlannedStartDate = dto.PlannedStartDate,
                PlannedEndDate = dto.PlannedEndDate,
                Priority = dto.Priority,
                CustomerOrderNumber = dto.CustomerOrderNumber,
                Notes = dto.Notes,
                // Emir grupları (vardiya) — üretimin hangi vardiya/sorumlu için yapıldığı
                ProductionGroupId = dto.ProductionGroupId,
                ShiftId = dto.ShiftId,
                AssignedEmployeeId = dto.AssignedEmployeeId,
                LotNumber = lotNumber,
                IsPlanned = dto.IsPlanned,
                Status = ProductionStatus.Planned,
                CreatedDate = DateTime.Now
            };

            // The order is only added here. The save inside the loop gives it the Id that the
            // lines and the audit entry need.
            ctx.ProductionOrders.Add(order);

            // Eş zamanlı kullanımda iki kayıt aynı numarayı alabilir. Benzersizlik
            // ihlalinde yeni numara üretilir, en fazla 3 deneme.
            var deneme = 1;
            // deneme counts attempts. The exception filter lets attempts 1 and 2 retry with a
            // fresh number, so at most three saves are tried. A third unique violation, or any
            // other update error, leaves the loop and reaches the outer catch as a failure.
            while (true)
            {
                try
                {
                    await ctx.SaveChangesAsync(cancellationToken);
                    break;
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
                    when (deneme < 3 && IsUniqueViolation(ex))
                {
                    // The failed insert stays tracked as Added, so changing its OrderNumber and
                    // saving again retries the same entity. The new number is read from whatever
                    // is stored now. If generating it fails, the original update exception is
                    // rethrown.
                    var yeni = await GenerateOrderNumberAsync(ctx, cancellationToken);
                    if (!yeni.IsSuccess)
                    {
                        throw;
                    }
                    order.OrderNumber = yeni.Data!;
                    _logger.LogWarning(
                        "Üretim emri numarası çakıştı, yeniden üretildi: {OrderNumber} (deneme {Deneme})",
                        order.OrderNumber, deneme + 1);
                }
                deneme++;
            }

            // Lines and outputs use order.Id, which is only set once the save above has succeeded.
            SatirlariYaz(ctx, order, bom, dto.Lines);

            // üretim emri oluşturma geçmişe yazılıyor
            ctx.Denetle("Uretim", "Create", "ProductionOrder", order.Id,
                $"Üretim emri oluşturuldu: {order.OrderNumber} ({product.ProductName}, {order.PlannedQuantity:N2})",
                order.OrderNumber);

            // The second save writes the lines, the outputs and anything Denetle added to this
            // context; only after it succeeds is the transaction committed.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            // The order is re-read through GetOrderByIdAsync on a fresh context, so the returned
            // DTO carries all navigation codes and names.
            return await GetOrderByIdAsync(order.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim emri oluşturulurken hata");
            return Result<ProductionOrderDto>.Failure($"Üretim emri oluşturulurken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emri satırlarını yazar: dışarıdan liste geldiyse olduğu gibi, gelmediyse
    /// reçeteden. Reçetedeki ürünün tipi yarı mamulse satır tipi de yarı mamuldür.
    /// Oluşturma ve düzenleme aynı satır üretimini kullanır (kodun tek yerinde).
    /// </summary>
    private static void SatirlariYaz(
        CyriviaDbContext ctx,
        ProductionOrder order,
        BillOfMaterials bom,
        List<CreateProductionOrderLineDto>? lines)
    {
        // Line numbers start at 1 and rise by one per added line, in the supplied list's order or
        // in recipe order.
        var satirNo = 1;

        // A null list and an empty list both fall to the recipe path, so an empty list from
        // UpdateOrderAsync rebuilds the lines from the recipe.
        if (lines != null && lines.Count > 0)
        {
            // Supplied lines are taken as given: LineType is cast straight from the DTO's number,
            // and every line gets the order's lot number and planned start date.
            foreach (var line in lines)
            {
                ctx.ProductionOrderLines.Add(new ProductionOrderLine
                {
                    ProductionOrderId = order.Id,
                    LineNumber = satirNo++,
                    LineType = (ProductionLineType)line.LineType,
                    ProductId = line.ProductId,
                    BOMDetailId = line.BOMDetailId,
                    PlannedQuantity = line.PlannedQuantity,
                    UnitId = line.UnitId,
                    SourceWarehouseId = line.SourceWarehouseId,
                    LotNumber = order.LotNumber,
                    // Satırın stok tarihi emir tarihiyle aynı.
                    ProductionDate = order.PlannedStartDate
                });
            }
        }
        else
        {
            // Parti ölçeği: reçete çıktı miktarı (BatchSize) parti başına — üretim miktarı
            // bunun katı.
            var carpan = bom.BatchSize > 0 ? order.PlannedQuantity / bom.BatchSize : 1m;

            // Reçeteden hammadde satırlarını üret
            var satirlar = bom.Details.Where(d => !d.IsDeleted).OrderBy(d => d.ItemSequence);
            // Each raw quantity is scaled by the batch multiplier and then raised by the scrap
            // percentage. With BatchSize 50 and PlannedQuantity 200 (multiplier 4), Quantity 10
            // and ScrapPercentage 5, the line needs 10 × 4 × 1.05 = 42. A BatchSize of zero or
            // less gives multiplier 1. Deleted details are skipped, and the rest follow
            // ItemSequence.
            foreach (var d in satirlar)
            {
                var gerekli = d.Quantity * carpan * (1 + d.ScrapPercentage / 100m);
                ctx.ProductionOrderLines.Add(new ProductionOrderLine
                {
                    ProductionOrderId = order.Id,
                    LineNumber = satirNo++,
                    LineType = ProductionLineType.Raw,
                    ProductId = d.ComponentProductId,
                    BOMDetailId = d.Id,
                    PlannedQuantity = gerekli,
                    UnitId = d.UnitId,
                    LotNumber = order.LotNumber,
                    ProductionDate = order.PlannedStartDate
                });
            }

            // Mamul satırı — reçetedeki ürün yarı mamulse "Yarı Mamul" satır tipi,
            // aksi hâlde "Mamul".
            var mamulTipi = bom.Product?.ProductType == "YariMamul"
                ? ProductionLineType.SemiFinished
                : ProductionLineType.Finished;
            // The product line always comes last and takes satirNo without incrementing it. It is
            // SemiFinished only when the recipe's Product is loaded and has ProductType
            // "YariMamul"; otherwise, including when Product is null, it is Finished. Its quantity
            // and unit are the order's own.
            ctx.ProductionOrderLines.Add(new ProductionOrderLine
            {
                ProductionOrderId = order.Id,
                LineNumber = satirNo,
                LineType = mamulTipi,
                ProductId = order.ProductId,
                PlannedQuantity = order.PlannedQuantity,
                UnitId = order.UnitId,
                LotNumber = order.LotNumber,
                ProductionDate = order.PlannedStartDate
            });
        }

        // Fire ve yan ürün çıktıları reçeteden kopyala (planlı)
        if (bom.Outputs?.Any(o => !o.IsDeleted) == true)
        {
            // Outputs are copied whenever the recipe has non-deleted ones, even when explicit
            // lines were supplied. They use the same multiplier: OutputQuantity 3 with multiplier
            // 4 plans 12. Each starts Pending, carries the order's lot number, and follows
            // SortOrder.
            var batchCarpani = bom.BatchSize > 0 ? order.PlannedQuantity / bom.BatchSize : 1m;
            foreach (var output in bom.Outputs.Where(o => !o.IsDeleted).OrderBy(o => o.SortOrder))
            {
                ctx.ProductionOrderOutputs.Add(new ProductionOrderOutput
                {
                    ProductionOrderId = order.Id,
                    ProductId = output.ProductId,
                    PlannedQuantity = output.OutputQuantity * batchCarpani,
                    UnitId = output.UnitId,
                    LotNumber = order.LotNumber,
                    Status = ProductionOutputStatus.Pending
                });
            }
        }
    }

    /// <summary>
    /// Üretim emrini günceller
    /// </summary>
    public async Task<Result> UpdateOrderAsync(
        int id,
        UpdateProductionOrderDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // FindAsync returns a tracked entity, so the assignments below are written by
            // SaveChangesAsync without an explicit Update call.
            var order = await ctx.ProductionOrders.FindAsync(new object[] { id }, cancellationToken);
            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Only Planned orders can be edited; for any other status a failure is returned before
            // anything changes.
            if (order.Status != ProductionStatus.Planned)
            {
                return Result.Failure("Sadece planlanan üretim emirleri güncellenebilir.");
            }

            // Product, recipe, unit, order type and lot number are left unchanged, so the recipe
            // reloaded below is the one the order was created with. Changing PlannedQuantity alone
            // does not rescale existing lines; only a non-null Lines triggers a rebuild.
            order.PlannedQuantity = dto.PlannedQuantity;
            order.ProductionLineId = dto.ProductionLineId;
            order.RoutingId = dto.RoutingId;
            order.PlannedStartDate = dto.PlannedStartDate;
            order.PlannedEndDate = dto.PlannedEndDate;
            order.Priority = dto.Priority;
            order.CustomerOrderNumber = dto.CustomerOrderNumber;
            order.Notes = dto.Notes;
            // Emir grupları (vardiya) — düzenlemede de korunur/güncellenir
            order.ProductionGroupId = dto.ProductionGroupId;
            order.ShiftId = dto.ShiftId;
            order.AssignedEmployeeId = dto.AssignedEmployeeId;
            order.ModifiedDate = DateTime.Now;

            // Satır listesi geldiyse satırlar ve çıktılar yeniden yazılır
            if (dto.Lines != null)
            {
                // Old lines and outputs are removed and new ones are added before the same save.
                // The new lines use the updated PlannedQuantity and PlannedStartDate, because the
                // order's fields were already set above.
                var mevcutSatirlar = await ctx.ProductionOrderLines
                    .Where(l => l.ProductionOrderId == id)
                    .ToListAsync(cancellationToken);
                ctx.ProductionOrderLines.RemoveRange(mevcutSatirlar);

                var mevcutCiktilar = await ctx.ProductionOrderOutputs
                    .Where(o => o.ProductionOrderId == id)
                    .ToListAsync(cancellationToken);
                ctx.ProductionOrderOutputs.RemoveRange(mevcutCiktilar);

                var bom = await ctx.BillOfMaterials
                    .Include(b => b.Details)
                    .Include(b => b.Outputs)
                    .FirstOrDefaultAsync(b => b.Id == order.BOMId, cancellationToken);
                // Returning here skips the save, so neither the field changes nor the removals are
                // written.
                if (bom == null)
                {
                    return Result.Failure($"Reçete bulunamadı. ID: {order.BOMId}");
                }

                SatirlariYaz(ctx, order, bom, dto.Lines);
            }

            // emir düzenleme geçmişe yazılıyor
            ctx.Denetle("Uretim", "Update", "ProductionOrder", order.Id,
                $"Üretim emri güncellendi: {order.OrderNumber} " +
                $"(planlanan miktar: {dto.PlannedQuantity:N2})",
                order.OrderNumber);

            // Field changes, the rewritten lines and outputs, and the audit entry go into one save
            // and one commit.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim emri güncellenirken hata: Id={Id}", id);
            return Result.Failure($"Üretim emri güncellenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emrini serbest bırakır
    /// </summary>
    public async Task<Result> ReleaseOrderAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // Lines are included because RezervasyonYazAsync reads order.Lines from this entity.
            var order = await ctx.ProductionOrders
                .Include(o => o.Lines)
                .FirstOrDefaultAsync(o => o.Id == id, cancellationToken);

            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Per IsValidStatusTransition, only a Planned order may move to Released, so releasing
            // an order that is already Released fails here.
            if (!IsValidStatusTransition(order.Status, ProductionStatus.Released))
            {
                return Result.Failure($"Geçersiz durum değişikliği: {order.Status} → Released");
            }

            order.Status = ProductionStatus.Released;
            order.ModifiedDate = DateTime.Now;

            // Rezervasyon: hammadde satırları kaynak depodan/lot'tan reserve edilir.
            if (!await ctx.ProductionOrderReservations
                    .AnyAsync(r => r.ProductionOrderId == id && r.ReleasedDate == null, cancellationToken))
            {
                // Reservations are written only when the order has no open ones (ReleasedDate
                // null). An order sent back to Planned, which freed them, reserves again on its
                // next release, and open reservations are never doubled.
                var uyarilar = await RezervasyonYazAsync(ctx, order, cancellationToken);
                // Shortfall warnings are joined into the notes. Trim removes the leading newline
                // when the notes were empty.
                if (uyarilar.Count > 0)
                {
                    // Serbest bırakma iptal edilmez (stok sonradan da düşebilir);
                    // kalan ihtiyaç emir notuna bilgi düşülür.
                    order.Notes = (order.Notes + "\n⚠ Rezervasyon kısmi/eksik: "
                                   + string.Join("; ", uyarilar)).Trim();
                }
            }

            // üretim emrini serbest bırakma geçmişe yazılıyor
            ctx.Denetle("Uretim", "Issue", "ProductionOrder", order.Id,
                $"Üretim emri serbest bırakıldı: {order.OrderNumber} " +
                $"(planlanan: {order.PlannedQuantity:N2})",
                order.OrderNumber);

            // The status change, the lots' raised reserved amounts, the reservation rows and the
            // audit entry are saved together.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim emri serbest bırakılırken hata: Id={Id}", id);
            return Result.Failure($"Üretim emri serbest bırakılırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Hammadde satırlarını kaynak depodan, FEFO sırasıyla (SKT yakın + eski önce)
    /// reserve eder; kalan ihtiyaç uyarı olarak döner. Kaynak depo boşsa ana depoya düşer.
    /// </summary>
    private static async Task<List<string>> RezervasyonYazAsync(
        CyriviaDbContext ctx,
        ProductionOrder order,
        CancellationToken ct)
    {
        // Each shortfall adds a text entry instead of causing a failure, so a release with too
        // little stock still goes through.
        var uyarilar = new List<string>();
        // Only non-deleted Raw lines are reserved; finished and semi-finished lines are ignored.
        var satirlar = order.Lines
            .Where(l => l.LineType == ProductionLineType.Raw && !l.IsDeleted)
            .ToList();

        // An order with no raw lines gets a single warning and no reservations.
        if (satirlar.Count == 0)
        {
            uyarilar.Add("emirde hammadde satırı yok (rezervasyon yapılmadı)");
            return uyarilar;
        }

        // Ana depo: aktif, silinmemiş ve ana depo işaretli depo
        var anaDepo = await ctx.Warehouses
            .Where(w => w.IsActive && !w.IsDeleted && w.IsMainWarehouse)
            .Select(w => (int?)w.Id)
            .FirstOrDefaultAsync(ct);

        // Conversions for all products on the order, and all units, are loaded once. They are then
        // filtered per product inside the loop, so no query runs per lot for them.
        var productIds = satirlar.Select(l => l.ProductId).Distinct().ToList();
        var pucs = await ctx.ProductUnitConversions.AsNoTracking()
            .Where(c => !c.IsDeleted && productIds.Contains(c.ProductId))
            .ToListAsync(ct);
        var units = await ctx.Units.AsNoTracking().Where(u => !u.IsDeleted).ToListAsync(ct);
        // One timestamp serves both as the expiry cut-off and as the creation time of every
        // reservation row from this call.
        var now = DateTime.Now;

        foreach (var satir in satirlar)
        {
            // A line without its own source warehouse uses the first active, non-deleted main
            // warehouse found above. When neither exists, the line gets a warning and is skipped.
            var depoId = satir.SourceWarehouseId ?? anaDepo;
            if (depoId == null)
            {
                uyarilar.Add($"{satir.ProductId}: kaynak/ana depo yok");
                continue;
            }

            // Satılabilir lotlar, yalnız bu depoda ve SKT'si geçmemiş olanlar
            var pid = satir.ProductId;
            var depo = depoId.Value;
            // Candidate lots pass the Satilabilir predicate, belong to this product and warehouse,
            // and are not past expiry; a lot with no expiry date counts as valid. They are taken
            // by earliest expiry, then oldest manufacturing date, then lowest Id.
            var lotlar = await ctx.InventoryLots
                .Where(CYRIVIA.Domain.Helpers.InventoryLotPredicates.Satilabilir)
                .Where(l => l.ProductId == pid
                            && l.WarehouseId == depo
                            && (l.ExpiryDate == null || l.ExpiryDate >= now))
                .OrderBy(l => l.ExpiryDate).ThenBy(l => l.ManufacturingDate).ThenBy(l => l.Id)
                .ToListAsync(ct);

            // kalanIhtiyac is kept in the line's unit, while lot quantities are in each lot's unit
            // and are converted with carpan.
            var kalanIhtiyac = satir.PlannedQuantity;
            foreach (var lot in lotlar)
            {
                if (kalanIhtiyac <= 0) break;

                // carpan is how many lot units make one line unit. Example: line in kg, lot in g
                // with factor 1000, and the lot has 5000 available and 1000 reserved, so 4000 g (4
                // kg) are free. If 6 kg are needed, 4 kg are reserved, the lot's ReservedQuantity
                // rises by 4000, and 2 kg are left for the next lot.
                var carpan = lot.UnitId == satir.UnitId
                    ? 1m
                    : CYRIVIA.Domain.Helpers.UnitConversionHelper.Convert(1m, satir.UnitId, lot.UnitId, pucs.Where(c => c.ProductId == pid), units);
                // A lot with no usable conversion is skipped with a warning, and the loop goes on
                // to the next lot.
                if (carpan == null || carpan <= 0)
                {
                    uyarilar.Add($"ürün {pid}: birim çevrimi yok (lot atlandı)");
                    continue;
                }

                // Free quantity is the lot's available amount minus everything already reserved on
                // it; a fully reserved lot is skipped.
                var kullanilabilir = lot.AvailableQuantity - lot.ReservedQuantity;
                if (kullanilabilir <= 0) continue;

                var rezervMiktar = Math.Min(kullanilabilir / carpan.Value, kalanIhtiyac);
                var lotMiktar = rezervMiktar * carpan.Value;
                // The tracked lot's ReservedQuantity is raised in place. The reservation row
                // records the same amount in lot units, which RezervleriCozAsync later subtracts
                // again.
                lot.ReservedQuantity += lotMiktar;
                kalanIhtiyac -= rezervMiktar;

                ctx.ProductionOrderReservations.Add(new ProductionOrderReservation
                {
                    ProductionOrderId = order.Id,
                    ProductionOrderLineId = satir.Id,
                    InventoryLotId = lot.Id,
                    Quantity = lotMiktar,
                    CreatedDate = now
                });
            }

            // A small tolerance keeps tiny leftovers from the unit division from being reported as
            // shortfalls.
            if (kalanIhtiyac > 0.0001m)
            {
                uyarilar.Add($"satır {satir.LineNumber}: {kalanIhtiyac:N2} birim rezerve edilemedi (stok yetersiz)");
            }
        }

        return uyarilar;
    }

    /// <summary>
    /// Emrin aktif (iz bırakılmamış) rezervelerini çözer: lot rezerve miktarı düşer,
    /// iz geçmeli olarak işaretlenir (ReleasedDate). İdempotent — iz bırakılmış varsa etkisi yok.
    /// İptal, tamamlama ve tamamlamadaki tüketimden önce çağrılır; çözülen izler döner.
    /// </summary>
    internal static async Task<List<ProductionOrderReservation>> RezervleriCozAsync(CyriviaDbContext ctx, int orderId, CancellationToken ct)
    {
        // Only open reservations (ReleasedDate null) are picked, so a second call finds none and
        // changes nothing.
        var izler = await ctx.ProductionOrderReservations
            .Where(r => r.ProductionOrderId == orderId && r.ReleasedDate == null)
            .ToListAsync(ct);
        if (izler.Count == 0) return izler;

        // Lots are fetched in one query and tracked, so the caller's SaveChangesAsync writes the
        // decreases; this method itself never saves.
        var lotIds = izler.Select(r => r.InventoryLotId).Distinct().ToList();
        var lotlar = await ctx.InventoryLots.Where(l => lotIds.Contains(l.Id)).ToListAsync(ct);
        var now = DateTime.Now;

        foreach (var iz in izler)
        {
            var lot = lotlar.FirstOrDefault(l => l.Id == iz.InventoryLotId);
            if (lot != null)
            {
                // The result is clamped at zero so the lot's reserved amount never goes negative:
                // 3 reserved minus a 5 trace leaves 0. A trace whose lot is not found is still
                // closed.
                lot.ReservedQuantity = Math.Max(0, lot.ReservedQuantity - iz.Quantity);
            }
            // Every processed trace gets the same release time, and the returned list holds these
            // now-closed traces.
            iz.ReleasedDate = now;
        }
        return izler;
    }

    /// <summary>
    /// Üretim emrini başlatır
    /// </summary>
    public async Task<Result> StartOrderAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            var order = await ctx.ProductionOrders.FindAsync(new object[] { id }, cancellationToken);
            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Only Released orders can start; a Planned order must be released first.
            if (order.Status != ProductionStatus.Released)
            {
                return Result.Failure("Sadece serbest bırakılmış üretim emirleri başlatılabilir.");
            }

            order.Status = ProductionStatus.InProgress;
            order.ActualStartDate = DateTime.Now;
            order.ModifiedDate = DateTime.Now;

            // Reçeteden süreç adımlarını kopyala
            if (!await ctx.ProductionOrderSteps.AnyAsync(s => s.ProductionOrderId == id, cancellationToken))
            {
                // Steps are copied only if the order has none yet, so the copy happens at most
                // once per order. Active, non-deleted recipe parameters are taken in StepOrder and
                // renumbered from 1, so StepOrder values 10, 20, 30 become 1, 2, 3.
                var bomAdimlar = await ctx.BOMProductionParameters.AsNoTracking()
                    .Where(p => p.BOMId == order.BOMId && !p.IsDeleted && p.IsActive)
                    .OrderBy(p => p.StepOrder)
                    .ToListAsync(cancellationToken);

                var sira = 1;
                foreach (var adim in bomAdimlar)
                {
                    // Each step starts at Status 0 and copies the durations, temperature limits,
                    // critical-control flag and instructions. StepType is stored as its integer
                    // value.
                    ctx.ProductionOrderSteps.Add(new ProductionOrderStep
                    {
                        ProductionOrderId = order.Id,
                        Sequence = sira++,
                        StepType = (int)adim.StepType,
                        Name = adim.StepName,
                        MinDurationMin = adim.MinDuration,
                        TargetDurationMin = adim.TargetDuration,
                        MaxDurationMin = adim.MaxDuration,
                        TempMin = adim.MinTemperature,
                        TempMax = adim.MaxTemperature,
                        IsCCP = adim.IsCriticalControlPoint,
                        Instructions = adim.Instructions,
                        Status = 0,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            // üretim emri başlatma geçmişe yazılıyor
            ctx.Denetle("Uretim", "Confirm", "ProductionOrder", order.Id,
                "Üretim emri başlatıldı: " + order.OrderNumber + " (üretim başladı)",
                order.OrderNumber);

            // The status, start time, copied steps and audit entry commit together.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim emri başlatılırken hata: Id={Id}", id);
            return Result.Failure($"Üretim emri başlatılırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Yalnız durum işaretler: emri tamamlandı yapar, gerçekleşen miktarı yazar ve emrin
    /// kendi rezervlerini çözer; stok, lot, tüketim ve maliyet üretmez. Kanonik tamamlama yolu
    /// <c>ProductionOrdersViewModel.Completion</c>'dır (tek transaction).
    /// </summary>
    [Obsolete("D4: Kanonik tamamlama yolu ProductionOrdersViewModel.Completion (tek transaction). Bu metot YALNIZ durum işaretler; stok/lot/tüketim/rezerv/maliyet ÜRETMEZ — yeni çağıran ekleme.")]
    public async Task<Result> CompleteOrderAsync(
        int id,
        decimal? actualQuantity = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // Batches are included so the realised quantity can be summed when no quantity is
            // passed in.
            var order = await ctx.ProductionOrders
                .Include(o => o.Batches)
                .FirstOrDefaultAsync(o => o.Id == id, cancellationToken);

            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Only InProgress orders can be completed here.
            if (order.Status != ProductionStatus.InProgress)
            {
                return Result.Failure("Sadece devam eden üretim emirleri tamamlanabilir.");
            }

            // An explicit actualQuantity, even zero, is used as given. Otherwise the total is the
            // GoodQuantity of batches whose Status is "COMPLETED", with null counted as 0.
            // Completed batches with 40 and null, plus an IN_PROGRESS batch with 25, give 40.
            order.ActualQuantity = actualQuantity ?? order.Batches
                .Where(b => b.Status == "COMPLETED")
                .Sum(b => b.GoodQuantity ?? 0);

            order.Status = ProductionStatus.Completed;
            order.ActualEndDate = DateTime.Now;
            order.ModifiedDate = DateTime.Now;

            // Serbest bırakmayla alınan rezervler tamamlanan emirde de kalmaz.
            await RezervleriCozAsync(ctx, id, cancellationToken);

            // üretim emri tamamlama geçmişe yazılıyor
            ctx.Denetle("Uretim", "Complete", "ProductionOrder", order.Id,
                $"Üretim emri tamamlandı (durum işareti): {order.OrderNumber} " +
                $"(gerçekleşen: {order.ActualQuantity:N2})",
                order.OrderNumber);

            // Freed reservations, the lots' lowered reserved amounts, the status change and the
            // audit entry are written in one save and commit.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Üretim emri tamamlanırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emrini iptal eder
    /// </summary>
    public async Task<Result> CancelOrderAsync(
        int id,
        string? cancellationReason = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            var order = await ctx.ProductionOrders.FindAsync(new object[] { id }, cancellationToken);
            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Cancellation does not go through IsValidStatusTransition: any status except
            // Completed can be cancelled, including one that is already Cancelled.
            if (order.Status == ProductionStatus.Completed)
            {
                return Result.Failure("Tamamlanmış üretim emirleri iptal edilemez.");
            }

            order.Status = ProductionStatus.Cancelled;
            // The reason is appended after a newline only when one is given; otherwise the
            // existing notes are kept as they are.
            order.Notes = string.IsNullOrWhiteSpace(cancellationReason)
                ? order.Notes
                : order.Notes + "\nİptal Nedeni: " + cancellationReason;
            order.ModifiedDate = DateTime.Now;

            // Serbest bırakmayla alınan rezervler iz geçmeli olarak çözülür.
            await RezervleriCozAsync(ctx, id, cancellationToken);

            // üretim emri iptal geçmişe yazılıyor
            ctx.Denetle("Uretim", "Cancel", "ProductionOrder", order.Id,
                "Üretim emri iptal edildi: " + order.OrderNumber
                + (string.IsNullOrWhiteSpace(cancellationReason)
                    ? ""
                    : " (neden: " + cancellationReason + ")"),
                order.OrderNumber);

            // The new status, the notes, the freed reservations and the audit entry commit
            // together.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim emri iptal edilirken hata: Id={Id}", id);
            return Result.Failure($"Üretim emri iptal edilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emrinin durumunu değiştir
    /// </summary>
    public async Task<Result> ChangeOrderStatusAsync(
        int id,
        ProductionStatus newStatus,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            var order = await ctx.ProductionOrders.FindAsync(new object[] { id }, cancellationToken);
            if (order == null)
            {
                return Result.Failure($"Üretim emri bulunamadı. ID: {id}");
            }

            // Every allowed move comes from IsValidStatusTransition, so no move out of Completed
            // or Cancelled can happen here.
            if (!IsValidStatusTransition(order.Status, newStatus))
            {
                return Result.Failure($"Geçersiz durum değişikliği: {order.Status} → {newStatus}");
            }

            // The previous status is kept only for the audit text.
            var oncekiStatus = order.Status;
            order.Status = newStatus;

            if (!string.IsNullOrWhiteSpace(notes))
            {
                // Notes are appended after a newline without Trim, so when the notes were null the
                // result starts with a newline.
                order.Notes = order.Notes + "\n" + notes;
            }

            order.ModifiedDate = DateTime.Now;

            // Rezervasyon durumu yeni duruma göre güncellenir.
            if (newStatus == ProductionStatus.Cancelled || newStatus == ProductionStatus.Planned)
            {
                // Going back to Planned (allowed only from Released) or moving to Cancelled frees
                // the open reservations. Moving to InProgress or Completed leaves them in place.
                await RezervleriCozAsync(ctx, id, cancellationToken);
            }
            else if (newStatus == ProductionStatus.Released
                     && !await ctx.ProductionOrderReservations
                         .AnyAsync(r => r.ProductionOrderId == id && r.ReleasedDate == null, cancellationToken))
            {
                // Lines are loaded explicitly because FindAsync did not include them and
                // RezervasyonYazAsync reads order.Lines. As in ReleaseOrderAsync, stock is
                // reserved only when no reservation is open.
                await ctx.Entry(order).Collection(o => o.Lines).LoadAsync(cancellationToken);
                var uyarilar = await RezervasyonYazAsync(ctx, order, cancellationToken);
                if (uyarilar.Count > 0)
                {
                    order.Notes = (order.Notes + "\n⚠ Rezervasyon kısmi/eksik: "
                                   + string.Join("; ", uyarilar)).Trim();
                }
            }

            // üretim emri durum değişikliği geçmişe yazılıyor
            ctx.Denetle("Uretim", newStatus switch
            {
                ProductionStatus.Released => "Issue",
                ProductionStatus.InProgress => "Confirm",
                ProductionStatus.Completed => "Complete",
                ProductionStatus.Cancelled => "Cancel",
                _ => "Undo"
            }, "ProductionOrder", order.Id,
                $"Üretim emri durumu değişti: {order.OrderNumber} ({oncekiStatus} → {newStatus})",
                order.OrderNumber);

            // The audit action is chosen by the target status. Released, InProgress, Completed and
            // Cancelled each have their own action, and the only other allowed target, Planned, is
            // recorded as "Undo". Everything is saved and committed together.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Durum değiştirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emri numarası üretir (PO{yyyyMMdd}{seq})
    /// </summary>
    public async Task<Result<string>> GenerateOrderNumberAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses a context of its own, so the number is only computed, never stored or held;
            // another order may take it before the caller does.
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            return await GenerateOrderNumberAsync(ctx, cancellationToken);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara oluşturulurken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emri numarası üretir (kilit altında, PO{yyyyMMdd}{seq})
    /// </summary>
    private static async Task<Result<string>> GenerateOrderNumberAsync(
        CyriviaDbContext ctx,
        CancellationToken cancellationToken)
    {
        // The lock is static, so it serialises number generation across all instances in this
        // process but not across processes or other database clients. That is why CreateOrderAsync
        // still retries on a unique violation.
        await _orderNumberLock.WaitAsync(cancellationToken);
        try
        {
            // Numbering restarts each day: the prefix is PO followed by today's local date as
            // yyyyMMdd.
            var prefix = $"PO{DateTime.Today:yyyyMMdd}";
            // The highest number with today's prefix is found by string order, which matches
            // numeric order while the suffixes have the same width.
            var lastOrder = await ctx.ProductionOrders
                .Where(o => o.OrderNumber.StartsWith(prefix))
                .OrderByDescending(o => o.OrderNumber)
                .FirstOrDefaultAsync(cancellationToken);

            var sequence = 1;
            // With no order today, or a suffix that is missing or not an integer, the sequence
            // stays 1.
            if (lastOrder != null && lastOrder.OrderNumber.Length > prefix.Length)
            {
                if (int.TryParse(lastOrder.OrderNumber.Substring(prefix.Length), out var lastSequence))
                {
                    sequence = lastSequence + 1;
                }
            }

            // The sequence is padded to four digits: a last suffix of 0007 gives 0008, and the
            // day's first order ends in 0001.
            return Result<string>.Success($"{prefix}{sequence:D4}");
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara oluşturulurken hata: {ex.Message}");
        }
        finally
        {
            // The release sits in finally, so a failing query still frees the lock. A cancelled
            // WaitAsync throws before the try and so never releases a lock it did not take.
            _orderNumberLock.Release();
        }
    }

    #endregion

    #region Üretim Emri Partileri

    /// <summary>
    /// Üretim emrine parti ekler
    /// </summary>
    public async Task<Result<ProductionBatchDto>> AddBatchAsync(
        int orderId,
        CreateProductionBatchDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            // The order is read only to confirm it exists and to take its number, which prefixes
            // the batch number.
            var order = await ctx.ProductionOrders.FindAsync(new object[] { orderId }, cancellationToken);
            if (order == null)
            {
                return Result<ProductionBatchDto>.Failure($"Üretim emri bulunamadı. ID: {orderId}");
            }

            // Parti numarası üret
            var batchCount = await ctx.ProductionBatches
                .CountAsync(b => b.ProductionOrderId == orderId, cancellationToken);
            // The batch number counts the order's existing batches: with two already present, the
            // new one ends in -B03. D2 only sets a minimum width, so a hundredth batch prints
            // three digits.
            var batchNumber = $"{order.OrderNumber}-B{batchCount + 1:D2}";

            // A new batch starts as IN_PROGRESS with quality Pending. CompleteOrderAsync later
            // sums only batches whose status is COMPLETED.
            var batch = new ProductionBatch
            {
                BatchNumber = batchNumber,
                ProductionOrderId = orderId,
                ProductId = dto.ProductId,
                ManufacturingDate = dto.ManufacturingDate,
                ExpiryDate = dto.ExpiryDate,
                PlannedQuantity = dto.PlannedQuantity,
                UnitId = dto.UnitId,
                WarehouseLocationId = dto.WarehouseLocationId,
                Status = "IN_PROGRESS",
                QualityStatus = "Pending",
                Notes = dto.Notes,
                CreatedDate = DateTime.Now
            };

            ctx.ProductionBatches.Add(batch);
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            // The batch is re-read after the commit with Product and Unit included, so the DTO
            // gets their codes and names from the same context.
            var createdBatch = await ctx.ProductionBatches
                .Include(b => b.Product)
                .Include(b => b.Unit)
                .FirstOrDefaultAsync(b => b.Id == batch.Id, cancellationToken);

            return Result<ProductionBatchDto>.Success(MapBatchToDto(createdBatch!));
        }
        catch (Exception ex)
        {
            return Result<ProductionBatchDto>.Failure($"Parti eklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Üretim emrini tekrarlar (yeni bir üretim emri oluşturur)
    /// </summary>
    public async Task<Result<ProductionOrderDto>> DuplicateOrderAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Read without tracking, since only values are copied. Lines, outputs, batches, lot
            // number, assigned employee and customer order number are not carried over, so
            // CreateOrderAsync builds lines from the recipe and may generate a new lot number from
            // the group.
            var sourceOrder = await ctx.ProductionOrders
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == orderId, cancellationToken);

            if (sourceOrder == null)
            {
                return Result<ProductionOrderDto>.Failure($"Kaynak üretim emri bulunamadı. ID: {orderId}");
            }

            // The copy starts today and keeps the source span in whole days. TimeSpan.Days drops
            // the remainder, so a span of 2 days and 20 hours ends the copy 2 days after today.
            var createDto = new CreateProductionOrderDto
            {
                OrderType = sourceOrder.OrderType,
                ProductId = sourceOrder.ProductId,
                BOMId = sourceOrder.BOMId,
                PlannedQuantity = sourceOrder.PlannedQuantity,
                UnitId = sourceOrder.UnitId,
                ProductionLineId = sourceOrder.ProductionLineId,
                RoutingId = sourceOrder.RoutingId,
                // Grup/vardiya da kopyalanır — yoksa kopyalanan emir hiçbir gruba düşmez.
                ProductionGroupId = sourceOrder.ProductionGroupId,
                ShiftId = sourceOrder.ShiftId,
                PlannedStartDate = DateTime.Today,
                // Kaynak emrin planlanan süresi (gün) korunur
                PlannedEndDate = DateTime.Today.AddDays((sourceOrder.PlannedEndDate - sourceOrder.PlannedStartDate).Days),
                Priority = sourceOrder.Priority,
                Notes = "Kopyalandı: " + sourceOrder.OrderNumber,
                IsPlanned = sourceOrder.IsPlanned
            };

            // The copy goes through the full create path, so it gets a new order number, Planned
            // status, its own transaction and an audit entry.
            return await CreateOrderAsync(createDto, cancellationToken);
        }
        catch (Exception ex)
        {
            return Result<ProductionOrderDto>.Failure($"Üretim emri kopyalanırken hata: {ex.Message}");
        }
    }

    #endregion

    #region Malzeme Gereksinimleri

    /// <summary>
    /// Üretim emri için malzeme gereksinimlerini hesaplar.
    /// Bileşenler emrin reçetesinden (BOMDetail) gelir; miktar parti ölçeği ve
    /// fire yüzdesiyle büyütülür.
    /// </summary>
    public async Task<Result<IEnumerable<MaterialRequirementDto>>> CalculateMaterialRequirementsAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The recipe is loaded with each detail's component product and unit through two
            // Include chains, because one ThenInclude chain follows only one path.
            var order = await ctx.ProductionOrders
                .Include(o => o.BOM)
                    .ThenInclude(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(o => o.BOM)
                    .ThenInclude(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(o => o.Id == orderId, cancellationToken);

            if (order == null)
            {
                return Result<IEnumerable<MaterialRequirementDto>>.Failure($"Üretim emri bulunamadı. ID: {orderId}");
            }

            // Same scaling as SatirlariYaz: PlannedQuantity over BatchSize, or 1 when BatchSize is
            // zero or less, then the scrap percentage on top. For 200 over 50, Quantity 10 and 5
            // percent, the requirement is 42.
            var multiplier = order.BOM.BatchSize > 0
                ? order.PlannedQuantity / order.BOM.BatchSize
                : 1;

            // Requirements come from the recipe's non-deleted details, not from the order's stored
            // lines, so lines edited on the order do not change this result.
            var kalemler = order.BOM.Details
                .Where(d => !d.IsDeleted)
                .Select(d => new MaterialAvailability.MalzemeKalemi(
                    d.ComponentProductId,
                    d.Quantity * multiplier * (1 + d.ScrapPercentage / 100),
                    d.UnitId,
                    d.Id))
                .ToList();

            // Availability is worked out by MaterialAvailability.HesaplaAsync, and each DTO's
            // AvailableQuantity takes its KararMevcut value.
            var durumlar = await MaterialAvailability.HesaplaAsync(ctx, kalemler, null, cancellationToken);

            var requirements = durumlar.Select(m => new MaterialRequirementDto
            {
                ProductId = m.ProductId,
                ProductCode = m.ProductCode,
                ProductName = m.ProductName,
                RequiredQuantity = m.RequiredQuantity,
                AvailableQuantity = m.KararMevcut,
                UnitId = m.UnitId,
                UnitCode = m.UnitCode
            }).ToList();

            return Result<IEnumerable<MaterialRequirementDto>>.Success(requirements);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<MaterialRequirementDto>>.Failure($"Malzeme gereksinimleri hesaplanırken hata: {ex.Message}");
        }
    }

    #endregion

    #region Yardımcı Metodlar

    /// <summary>
    /// Unique/unique-index ihlalini tanır (sıra numarası çakışması durumunda
    /// yeniden üretip tekrar dene). Diğer DbUpdate hataları aynen yukarı çıkar.
    /// </summary>
    private static bool IsUniqueViolation(Microsoft.EntityFrameworkCore.DbUpdateException ex)
        => CYRIVIA.Infrastructure.Data.DbErrors.IsUniqueViolation(ex);

    /// <summary>
    /// Üretim emri sorgusu
    /// </summary>
    private static IQueryable<ProductionOrder> GetOrderQuery(CyriviaDbContext ctx)
    {
        // Every read method uses this query. Because nothing is tracked, entities read through it
        // must not be changed and saved. Batches appear in two Include calls because each
        // ThenInclude path loads one of Product and Unit.
        return ctx.ProductionOrders
            .AsNoTracking()
            .Include(o => o.Product)
            .Include(o => o.BOM)
            .Include(o => o.Unit)
            .Include(o => o.ProductionLine)
            .Include(o => o.Routing)
            .Include(o => o.Batches)
                .ThenInclude(b => b.Product)
            .Include(o => o.Batches)
                .ThenInclude(b => b.Unit);
    }

    /// <summary>
    /// Durum geçişi kontrolü
    /// </summary>
    private bool IsValidStatusTransition(ProductionStatus currentStatus, ProductionStatus newStatus)
    {
        // Allowed moves: Planned to Released or Cancelled; Released to InProgress, back to
        // Planned, or Cancelled; InProgress to Completed or Cancelled. Everything else is refused,
        // including keeping the same status and any move out of Completed or Cancelled.
        return (currentStatus, newStatus) switch
        {
            (ProductionStatus.Planned, ProductionStatus.Released) => true,
            (ProductionStatus.Planned, ProductionStatus.Cancelled) => true,
            (ProductionStatus.Released, ProductionStatus.InProgress) => true,
            (ProductionStatus.Released, ProductionStatus.Planned) => true,
            (ProductionStatus.Released, ProductionStatus.Cancelled) => true,
            (ProductionStatus.InProgress, ProductionStatus.Completed) => true,
            (ProductionStatus.InProgress, ProductionStatus.Cancelled) => true,
            _ => false
        };
    }

    /// <summary>
    /// Entity'yi DTO'ya dönüştürür
    /// </summary>
    private ProductionOrderDto MapToDto(ProductionOrder order)
    {
        // A missing product, recipe or unit gives empty strings, while a missing line or routing
        // leaves code and name null. Batches map through MapBatchToDto, and a null batch
        // collection becomes an empty list.
        return new ProductionOrderDto
        {
            Id = order.Id,
            OrderNumber = order.OrderNumber,
            OrderType = order.OrderType,
            ProductId = order.ProductId,
            ProductCode = order.Product?.ProductCode ?? "",
            ProductName = order.Product?.ProductName ?? "",
            BOMId = order.BOMId,
            BOMCode = order.BOM?.BOMCode ?? "",
            BOMVersion = order.BOM?.BOMVersion ?? "",
            PlannedQuantity = order.PlannedQuantity,
            ActualQuantity = order.ActualQuantity,
            UnitId = order.UnitId,
            UnitCode = order.Unit?.UnitCode ?? "",
            UnitName = order.Unit?.UnitName ?? "",
            ProductionLineId = order.ProductionLineId,
            ProductionLineCode = order.ProductionLine?.LineCode,
            ProductionLineName = order.ProductionLine?.LineName,
            RoutingId = order.RoutingId,
            RoutingCode = order.Routing?.Code,
            RoutingName = order.Routing?.Name,
            PlannedStartDate = order.PlannedStartDate,
            PlannedEndDate = order.PlannedEndDate,
            ActualStartDate = order.ActualStartDate,
            ActualEndDate = order.ActualEndDate,
            Status = order.Status,
            Priority = order.Priority,
            CustomerOrderNumber = order.CustomerOrderNumber,
            Notes = order.Notes,
            CreatedDate = order.CreatedDate,
            CreatedBy = order.CreatedBy?.ToString(),
            ModifiedDate = order.ModifiedDate,
            ModifiedBy = order.ModifiedBy?.ToString(),
            Batches = order.Batches?.Select(MapBatchToDto).ToList() ?? new List<ProductionBatchDto>()
        };
    }

    /// <summary>
    /// Parti entity'sini DTO'ya dönüştürür
    /// </summary>
    private ProductionBatchDto MapBatchToDto(ProductionBatch batch)
    {
        // A missing product or unit gives empty codes and names, and CreatedBy is turned into text
        // only when it has a value.
        return new ProductionBatchDto
        {
            Id = batch.Id,
            BatchNumber = batch.BatchNumber,
            ProductionOrderId = batch.ProductionOrderId,
            ProductId = batch.ProductId,
            ProductCode = batch.Product?.ProductCode ?? "",
            ProductName = batch.Product?.ProductName ?? "",
            ManufacturingDate = batch.ManufacturingDate,
            ExpiryDate = batch.ExpiryDate,
            PlannedQuantity = batch.PlannedQuantity,
            ProducedQuantity = batch.ProducedQuantity,
            GoodQuantity = batch.GoodQuantity,
            ScrapQuantity = batch.ScrapQuantity,
            UnitId = batch.UnitId,
            UnitCode = batch.Unit?.UnitCode ?? "",
            Status = batch.Status,
            QualityStatus = batch.QualityStatus,
            WarehouseLocationId = batch.WarehouseLocationId,
            IsInventoryCreated = batch.IsInventoryCreated,
            InventoryLotId = batch.InventoryLotId,
            Notes = batch.Notes,
            CreatedDate = batch.CreatedDate,
            CreatedBy = batch.CreatedBy?.ToString()
        };
    }

    #endregion
}
