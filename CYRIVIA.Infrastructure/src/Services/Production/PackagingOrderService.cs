/*
 * Creates packaging orders and moves them through their statuses. An order can be created from a
 * Packaging-type bill of materials, which also fills its output lines, or by hand with no lines.
 * It can then be released, started or cancelled. Both create paths use AtamaEksikMesaji to check
 * work-center and line assignment, NotlaraKgUyarisiEkleAsync to add a unit warning to the notes,
 * and NumaraliKaydetAsync to assign the order number and do the first save. The release and start
 * transitions go through DurumDegistirAsync, which guards against concurrent changes with a
 * conditional bulk update.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Paketleme Emirleri — oluşturma / serbest bırakma / başlatma / iptal.
/// </summary>
public class PackagingOrderService : IPackagingOrderService
{
    // Emir numarası üretimi ve kaydı tek seferde bir çağrıyla yapılır.
    private static readonly SemaphoreSlim _numaraKilidi = new(1, 1);
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities are shared between calls or with other instances.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<PackagingOrderService> _logger;

    public PackagingOrderService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<PackagingOrderService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Checks the BOM and the assignment, works out the source product, quantity and unit, saves
    /// the order header to get its Id, then adds one line per BOM output and commits. It returns
    /// the new order Id, or a Failure with a message.
    /// </summary>
    public async Task<Result<int>> CreateFromBomAsync(CreatePackagingOrderFromBomDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Header and lines are written by two separate SaveChanges calls. If anything throws
            // before the commit, disposing the uncommitted transaction rolls both back, so no
            // header is left without lines.
            await using var tx = await ctx.Database.BeginTransactionAsync(cancellationToken);

            var bom = await ctx.BillOfMaterials
                .Include(b => b.Details)
                .Include(b => b.Outputs)
                .FirstOrDefaultAsync(b => b.Id == dto.BOMId && !b.IsDeleted, cancellationToken);

            if (bom == null)
                return Result<int>.Failure($"Reçete bulunamadı (Id {dto.BOMId}).");
            // The comparison is an exact, case-sensitive match against "Packaging".
            if (bom.BOMType != "Packaging")
                return Result<int>.Failure($"'{bom.BOMCode}' Packaging tipli değil ({bom.BOMType}) — paketleme emri yalnız paketleme reçetesinden açılır.");
            if (bom.Outputs == null || bom.Outputs.Count == 0)
                return Result<int>.Failure($"'{bom.BOMCode}' reçetesinde çıktı ürünü tanımlı değil.");

            // This runs before anything is written, so a released-or-later order without both
            // assignments creates no rows at all.
            var atamaEksik = AtamaEksikMesaji(dto.Status, dto.WorkCenterId, dto.ProductionLineId);
            if (atamaEksik != null)
                return Result<int>.Failure(atamaEksik);

            var sourceProductId = dto.SourceProductId;
            // Zero or negative means the caller did not choose a source product, so one is taken
            // from the BOM.
            if (sourceProductId <= 0)
            {
                // Bileşenlerden yarı mamul olan kaynak sayılır; yoksa ilk bileşen.
                var detaylar = bom.Details?.Where(d => !d.IsDeleted).OrderBy(d => d.ItemSequence).ToList();
                var ilkDetay = detaylar?.FirstOrDefault();
                if (detaylar is { Count: > 0 })
                {
                    var yariMamulIds = detaylar.Select(d => d.ComponentProductId).ToList();
                    // Looks for a component whose product type is YariMamul. If none matches, the
                    // null-forgiving access below is safe because this branch only runs when
                    // detaylar has at least one item.
                    var ymId = await ctx.Products.AsNoTracking()
                        .Where(p => yariMamulIds.Contains(p.Id) && p.ProductType == "YariMamul")
                        .Select(p => (int?)p.Id)
                        .FirstOrDefaultAsync(cancellationToken);
                    sourceProductId = ymId ?? ilkDetay!.ComponentProductId;
                }
                else
                {
                    // A BOM with no live details falls back to the BOM's own product as the
                    // source.
                    sourceProductId = bom.ProductId;
                }
            }

            // Example: a SourceQuantity of 0 with a BatchSize of 500 plans 500 units of source.
            var plannedSourceQty = dto.SourceQuantity > 0 ? dto.SourceQuantity : bom.BatchSize;

            var sourceUnitId = dto.SourceUnitId;
            // The fallback order is the DTO unit, then the BOM batch unit, then the source
            // product's base unit. If the product row is missing, the query yields 0.
            if (sourceUnitId <= 0)
                sourceUnitId = bom.BatchSizeUnitId > 0
                    ? bom.BatchSizeUnitId
                    : await ctx.Products.AsNoTracking()
                        .Where(p => p.Id == sourceProductId)
                        .Select(p => p.BaseUnitId)
                        .FirstOrDefaultAsync(cancellationToken);

            // dto.Status is a raw int cast to the enum here. AtamaEksikMesaji was given that same
            // int above.
            var order = new PackagingOrder
            {
                OrderDate = dto.OrderDate ?? DateTime.Now,
                PlannedStartDate = dto.PlannedStartDate ?? DateTime.Today,
                PlannedEndDate = dto.PlannedEndDate,
                SourceProductId = sourceProductId,
                PlannedSourceQuantity = plannedSourceQty,
                ActualSourceQuantity = 0,
                SourceUnitId = sourceUnitId,
                SourceLotNumber = dto.SourceLotNumber,
                SourceWarehouseId = dto.SourceWarehouseId,
                ProductionOrderId = dto.ProductionOrderId,
                ProductionPlanId = dto.ProductionPlanId,
                BOMId = bom.Id,
                ShiftId = dto.ShiftId,
                WorkCenterId = dto.WorkCenterId,
                ProductionLineId = dto.ProductionLineId,
                OperatorId = dto.OperatorEmployeeId,
                Priority = dto.Priority,
                Notes = await NotlaraKgUyarisiEkleAsync(ctx, dto.Notes, sourceUnitId, cancellationToken),
                Status = (PackagingOrderStatus)dto.Status
            };

            ctx.PackagingOrders.Add(order);
            // This first save writes the header only and fills order.Id. The lines below need that
            // Id as their PackagingOrderId.
            await NumaraliKaydetAsync(ctx, order, dto.OrderDate, cancellationToken);

            // Çıktı satırları: reçete çıkışı × (emir / reçete).
            var carpan = bom.BatchSize > 0 ? plannedSourceQty / bom.BatchSize : 1m;
            var satirNo = 1;
            // The multiplier is plannedSourceQty / BatchSize, or 1 when BatchSize is 0. Example:
            // 1000 planned against a batch of 500 gives 2, so an output of 24 is planned as 48.
            // Lines are numbered 1, 2, … in SortOrder, skipping deleted outputs.
            foreach (var ciktı in bom.Outputs.Where(o => !o.IsDeleted).OrderBy(o => o.SortOrder))
            {
                // Rounding up avoids fractional packs. Example: 250 planned against a batch of 500
                // gives 0.5, so an output of 3 becomes ceil(1.5) = 2.
                var hedef = (int)Math.Ceiling(ciktı.OutputQuantity * carpan);
                // A zero output quantity would give 0; each line is forced to plan at least 1.
                if (hedef <= 0) hedef = 1;
                ctx.PackagingOrderLines.Add(new PackagingOrderLine
                {
                    PackagingOrderId = order.Id,
                    LineNumber = satirNo++,
                    TargetProductId = ciktı.ProductId,
                    PlannedQuantity = hedef,
                    ActualQuantity = 0,
                    WasteQuantity = 0,
                    UnitId = ciktı.UnitId,
                    Status = PackagingLineStatus.Open,
                    IsInventoryProcessed = false,
                    OutputLotNumber = dto.SourceLotNumber
                });
            }

            // Saves the lines and then commits. Only after the commit are both the header and the
            // lines durable.
            await ctx.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            _logger.LogInformation(
                "Paketleme emri oluşturuldu: {OrderNumber} (BOM {BomCode}, Plan {PlanId})",
                order.OrderNumber, bom.BOMCode, dto.ProductionPlanId);
            return Result<int>.Success(order.Id);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into a Failure result,
            // so callers never see it thrown.
            _logger.LogError(ex, "Paketleme emri oluşturulamadı (BOM {BomId})", dto.BOMId);
            return Result<int>.Failure($"Paketleme emri oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Reçetesiz/manuel oluşturma — kaynak serbest seçilir, satır oluşturulmaz.
    /// </summary>
    public async Task<Result<int>> CreateManualAsync(CreatePackagingOrderManualDto dto,
        CancellationToken cancellationToken = default)
    {
        // Validates the input before opening a context, so bad input costs no database round trip.
        // Unlike the BOM path, no defaults are derived and no lines are created.
        try
        {
            if (dto.SourceProductId <= 0)
                return Result<int>.Failure("Kaynak ürün zorunludur.");
            if (dto.SourceQuantity <= 0)
                return Result<int>.Failure("Kaynak miktar 0'dan büyük olmalıdır.");
            if (dto.SourceUnitId <= 0)
                return Result<int>.Failure("Kaynak birim zorunludur (KG varsayımı yok — açık verin).");

            var atamaEksik = AtamaEksikMesaji(dto.Status, dto.WorkCenterId, dto.ProductionLineId);
            if (atamaEksik != null)
                return Result<int>.Failure(atamaEksik);

            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // This only checks that the product exists; its type is not checked.
            if (!await ctx.Products.AsNoTracking().AnyAsync(p => p.Id == dto.SourceProductId, cancellationToken))
                return Result<int>.Failure($"Kaynak ürün bulunamadı (Id {dto.SourceProductId}).");

            var order = new PackagingOrder
            {
                OrderDate = dto.OrderDate ?? DateTime.Now,
                PlannedStartDate = dto.PlannedStartDate ?? DateTime.Today,
                PlannedEndDate = dto.PlannedEndDate,
                SourceProductId = dto.SourceProductId,
                PlannedSourceQuantity = dto.SourceQuantity,
                ActualSourceQuantity = 0,
                SourceUnitId = dto.SourceUnitId,
                SourceLotNumber = dto.SourceLotNumber,
                SourceWarehouseId = dto.SourceWarehouseId,
                ProductionOrderId = dto.ProductionOrderId,
                ProductionPlanId = dto.ProductionPlanId,
                ShiftId = dto.ShiftId,
                WorkCenterId = dto.WorkCenterId,
                ProductionLineId = dto.ProductionLineId,
                OperatorId = dto.OperatorEmployeeId,
                Priority = dto.Priority,
                Notes = await NotlaraKgUyarisiEkleAsync(ctx, dto.Notes, dto.SourceUnitId, cancellationToken),
                Status = (PackagingOrderStatus)dto.Status
            };

            ctx.PackagingOrders.Add(order);
            // There is no explicit transaction here: the single save inside NumaraliKaydetAsync is
            // the only write.
            await NumaraliKaydetAsync(ctx, order, dto.OrderDate, cancellationToken);

            _logger.LogInformation(
                "Elle paketleme emri oluşturuldu: {OrderNumber} (kaynak {ProductId}, satırsız)",
                order.OrderNumber, dto.SourceProductId);
            return Result<int>.Success(order.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Elle paketleme emri oluşturulamadı (kaynak {ProductId})", dto.SourceProductId);
            return Result<int>.Failure($"Paketleme emri oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Only Created or Planned orders can be released. DurumDegistirAsync also requires the
    /// work-center and line assignment for the Released target.
    /// </summary>
    public async Task<Result> ReleaseAsync(int id, CancellationToken cancellationToken = default)
        => await DurumDegistirAsync(id, o => o.Status == PackagingOrderStatus.Created || o.Status == PackagingOrderStatus.Planned,
            _ => PackagingOrderStatus.Released);

    /// <summary>
    /// Only Released orders can start. The InProgress target still goes through the assignment
    /// check.
    /// </summary>
    public async Task<Result> StartAsync(int id, CancellationToken cancellationToken = default)
        => await DurumDegistirAsync(id, o => o.Status == PackagingOrderStatus.Released,
            _ => PackagingOrderStatus.InProgress);

    /// <summary>
    /// Loads the order tracked, applies the status and note changes, and saves them with one
    /// SaveChanges call.
    /// </summary>
    public async Task<Result> CancelAsync(int id, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var order = await ctx.PackagingOrders.FirstOrDefaultAsync(o => o.Id == id, cancellationToken);
            if (order == null)
                return Result.Failure($"Paketleme emri bulunamadı (Id {id}).");
            // Cancelling an already cancelled order succeeds without touching it, so a repeated
            // call is harmless.
            if (order.Status == PackagingOrderStatus.Cancelled)
                return Result.Success();
            // Every other status, InProgress included, can still be cancelled here.
            if (order.Status == PackagingOrderStatus.Completed || order.Status == PackagingOrderStatus.Closed)
                return Result.Failure($"Tamamlanan veya kapatılan emirler iptal edilemez (durum: {DurumAdi(order.Status)}).");

            order.Status = PackagingOrderStatus.Cancelled;
            if (!string.IsNullOrWhiteSpace(reason))
            {
                var not = $"İptal nedeni: {reason.Trim()}";
                var birlesik = string.IsNullOrWhiteSpace(order.Notes) ? not : $"{order.Notes}\n{not}";
                // Example: 990 characters of existing notes plus a 30-character reason line gives
                // 1021, cut to the first 1000, so the end of the reason is lost.
                order.Notes = birlesik.Length > 1000 ? birlesik[..1000] : birlesik;
            }
            await ctx.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Paketleme emri iptal edildi: {OrderNumber} (neden: {Reason})",
                order.OrderNumber, reason ?? "-");
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Paketleme emri iptal edilemedi (Id {Id})", id);
            return Result.Failure($"Emir iptal edilemedi: {ex.Message}");
        }
    }

    // ============ helpers ============

    /// <summary>
    /// Serbest bırakma+ durumda emrin İŞ MERKEZİ + PAKETLEME HATTI'na bağlı olması ZORUNLU —
    /// paketlemenin nerede yapıldığı kayıtsız kalamaz.
    /// </summary>
    private static string? AtamaEksikMesaji(int status, int? workCenterId, int? productionLineId)
    {
        // Relies on the enum's numeric order: any status value below Released needs no assignment.
        if (status < (int)PackagingOrderStatus.Released) return null;
        // Both IDs must be present; having only one of them still fails.
        if (workCenterId.HasValue && productionLineId.HasValue) return null;
        return "Serbest bırakılmış (veya sonrası) durumda emir açmak için 'İş Merkezi' ve 'Paketleme Hattı' seçilmelidir — paketlemenin nerede yapıldığı kayıtsız kalamaz.";
    }

    /// <summary>
    /// Kaynak birim KG değilse not alanına uyarı satırı eklenir (birim bulunamazsa "tanımsız" yazılır);
    /// sonuç 1000 karaktere kırpılır.
    /// </summary>
    private static async Task<string?> NotlaraKgUyarisiEkleAsync(CyriviaDbContext ctx, string? notes, int sourceUnitId, CancellationToken ct)
    {
        // If no unit has this Id, birimKodu is null. Null is not equal to "KG", so the warning is
        // added and shows "tanımsız".
        var birimKodu = await ctx.Units.AsNoTracking()
            .Where(u => u.Id == sourceUnitId)
            .Select(u => u.UnitCode)
            .FirstOrDefaultAsync(ct);
        // The comparison ignores case, so "kg" and "Kg" also count as KG and leave the notes
        // unchanged.
        if (string.Equals(birimKodu, "KG", StringComparison.OrdinalIgnoreCase))
            return notes;

        var uyari = $"⚠ Kaynak birim KG değil ({birimKodu ?? "tanımsız"}) — tamamlamada malzeme maliyeti ve fire hesaplanmaz.";
        var birlesik = string.IsNullOrWhiteSpace(notes) ? uyari : $"{notes}\n{uyari}";
        // The warning goes on a new line after any existing notes and the whole text is capped at
        // 1000 characters. Long existing notes can push the warning past the cut.
        return birlesik.Length > 1000 ? birlesik[..1000] : birlesik;
    }

    private async Task NumaraliKaydetAsync(CyriviaDbContext ctx, PackagingOrder order, DateTime? orderDate, CancellationToken ct)
    {
        // The semaphore is static, so number generation and the first save are serialized across
        // all instances in this process. This narrows the window between picking a number and
        // storing it.
        await _numaraKilidi.WaitAsync(ct);
        try
        {
            order.OrderNumber = await PackagingOrderNumberGenerator.NextAsync(ctx, orderDate, ct);
            // The catch filter only retries while deneme < 3. Example: collisions on attempts 1
            // and 2 each get a new number, but a collision on attempt 3 escapes to the caller's
            // catch.
            const int denemeMax = 3;
            for (var deneme = 1; ; deneme++)
            {
                try
                {
                    await ctx.SaveChangesAsync(ct);
                    return;
                }
                catch (DbUpdateException ex) when (deneme < denemeMax && IsUniqueViolation(ex))
                {
                    // Numara çakıştı: yeni numara üretilip tekrar kaydedilir.
                    order.OrderNumber = await PackagingOrderNumberGenerator.NextAsync(ctx, orderDate, ct);
                    _logger.LogWarning("PKT numarası çakıştı, yeniden üretildi: {OrderNumber} (deneme {Deneme})",
                        order.OrderNumber, deneme + 1);
                }
            }
        }
        finally
        {
            // Releasing in finally keeps the lock from being held forever after a failed or
            // cancelled save.
            _numaraKilidi.Release();
        }
    }

    /// <summary>
    /// Delegates the unique-key check to DbErrors so the retry filter stays on one line.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex) => DbErrors.IsUniqueViolation(ex);

    private async Task<Result> DurumDegistirAsync(int id, Func<PackagingOrder, bool> gecerli,
        Func<PackagingOrder, PackagingOrderStatus> hedef)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The projection loads only the needed columns and does not track the entity, because
            // the write below is a bulk update rather than SaveChanges.
            var order = await ctx.PackagingOrders
                .Select(o => new { o.Id, o.OrderNumber, o.Status, o.WorkCenterId, o.ProductionLineId })
                .FirstOrDefaultAsync(o => o.Id == id);
            if (order == null)
                return Result.Failure($"Paketleme emri bulunamadı (Id {id}).");

            // Both delegates receive a new PackagingOrder carrying only the current Status, so
            // they can only decide based on Status.
            var yeni = hedef(new PackagingOrder { Status = order.Status });
            // The assignment is checked against the target status before the transition's validity
            // is checked. An unassigned order may therefore get the assignment message even when
            // the transition itself is not allowed.
            var atamaEksik = AtamaEksikMesaji((int)yeni, order.WorkCenterId, order.ProductionLineId);
            if (atamaEksik != null)
                return Result.Failure(atamaEksik);

            PackagingOrderStatus durum = order.Status;
            if (!gecerli(new PackagingOrder { Status = order.Status }))
                return Result.Failure($"Bu işlem mevcut durumda ({DurumAdi(order.Status)}) yapılamaz.");

            // Koşullu güncelleme: durum arada değiştiyse hiçbir satır güncellenmez.
            var etkilenen = await ctx.PackagingOrders
                .Where(o => o.Id == id && o.Status == order.Status)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(o => o.Status, yeni)
                    .SetProperty(o => o.ModifiedDate, DateTime.UtcNow));
            // The WHERE clause repeats the status that was read. If another call changed it in
            // between, zero rows match and the caller is asked to retry rather than overwrite.
            if (etkilenen == 0)
                return Result.Failure($"Emrin durumu başka bir işlemle değişti — yenileyip tekrar deneyin.");

            // durum holds the status read before the update, so the log shows the old-to-new
            // transition.
            _logger.LogInformation("Paketleme emri {OrderNumber}: {Eski} → {Yeni}",
                order.OrderNumber, DurumAdi(durum), DurumAdi(yeni));
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Paketleme emri durum güncellenemedi (Id {Id})", id);
            return Result.Failure($"Durum güncellenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps each status to the Turkish text used in user messages and logs. Values not listed fall
    /// back to the enum name.
    /// </summary>
    private static string DurumAdi(PackagingOrderStatus status) => status switch
    {
        PackagingOrderStatus.Created => "Taslak",
        PackagingOrderStatus.Planned => "Planlandı",
        PackagingOrderStatus.Released => "Serbest Bırakıldı",
        PackagingOrderStatus.InProgress => "Devam Ediyor",
        PackagingOrderStatus.Completed => "Tamamlandı",
        PackagingOrderStatus.Closed => "Kapatıldı",
        PackagingOrderStatus.Cancelled => "İptal",
        _ => status.ToString()
    };
}
