/*
 * Runs the quality inspection workflow over an EF Core database. It creates inspection orders from
 * production handoffs or batches, copies a matching inspection plan's parameters into each new
 * order's detail rows, records measured values, and completes orders. The static helpers (range
 * check, pass-block reasons, warehouse-finding label) are shared by both completion paths, so a
 * pass is refused when a required value is missing, a value is out of range, or a warehouse
 * finding has no reason. Each instance method opens its own short-lived context from the factory
 * and turns exceptions into a failed Result instead of throwing. Query methods feed pending lists,
 * overdue lists and a dashboard.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Quality;

/// <summary>
/// Kalite Kontrol Servis Implementasyonu
/// </summary>
public class QualityGateService : IQualityGateService
{
    /// <summary>
    /// Each public operation creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls. The static helpers do not use it; they take the caller's
    /// context, so their queries and added rows join that caller's unit of work.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<QualityGateService> _logger;
    /// <summary>
    /// Opening marker that DepoTespitiEtiketi looks for in an order description. The marker's
    /// Length decides where the label text starts, so it must stay identical to the text written
    /// into descriptions, including the colon.
    /// </summary>
    private const string DepoTespitDamgaBasi = "[DEPO TESPİTİ:";

    public QualityGateService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<QualityGateService> logger)
    {
        // Both dependencies are only stored here; no database work happens until a method is
        // called.
        _contextFactory = contextFactory;
        _logger = logger;
    }

    #region Inspection Order Operations
    
    /// <summary>
    /// Muayene emrine plan parametrelerini bağlar: ürüne özel aktif plan varsa onu, yoksa ürünün
    /// kategorisine ait (ürüne özel olmayan) aktif planı bulur ve parametrelerini muayene emri satırlarına
    /// KOPYALAR (snapshot — sonradan plan değişse bu emrin geçmişi bozulmaz).
    /// Emirde zaten aktif satır varsa veya plan yoksa 0 döner (satır eklenmez).
    /// </summary>
    public static async Task<int> ApplyInspectionPlanAsync(
        CyriviaDbContext context,
        CYRIVIA.Domain.Entities.Quality.InspectionOrder inspectionOrder,
        int productId,
        CancellationToken cancellationToken = default)
    {
        // Any exception during lookup or copying is swallowed and reported as 0 rows. Callers
        // ignore the count, so the order is still saved, just without detail rows.
        try
        {
            // Zaten detay varsa tekrar doldurma (elle girilen orijinal detaylar korunur)
            if (inspectionOrder.Details.Any(d => d.IsActive && !d.IsDeleted))
                return 0;
            // For an order already saved (Id above 0) the database is checked too, because the
            // Details collection may not have been loaded. A new order with Id 0 skips this query
            // and relies on the in-memory check above.
            if (inspectionOrder.Id > 0 && await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail>()
                .AnyAsync(d => d.InspectionOrderId == inspectionOrder.Id && d.IsActive && !d.IsDeleted, cancellationToken))
                return 0;

            // The product-specific plan comes first. Among active, non-deleted plans for this
            // product the highest Id wins, so if plans 3 and 7 are both active, plan 7's
            // parameters are copied.
            var plan = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionPlan>()
                .Include(p => p.Parameters)
                .Where(p => p.IsActive && !p.IsDeleted && p.ProductId == productId)
                .OrderByDescending(p => p.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (plan == null)
            {
                // Projecting to int? makes a missing product come back as null rather than 0. The
                // category fallback then runs only when the product exists and has a positive
                // CategoryId.
                var ailesi = await context.Products
                    .Where(pr => pr.Id == productId)
                    .Select(pr => (int?)pr.CategoryId)
                    .FirstOrDefaultAsync(cancellationToken);
                if (ailesi is > 0)
                {
                    // The category fallback only considers plans with no ProductId, so another
                    // product's specific plan in the same category is never picked up. As above,
                    // the highest Id wins when several match.
                    plan = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionPlan>()
                        .Include(p => p.Parameters)
                        .Where(p => p.IsActive && !p.IsDeleted && p.ProductId == null && p.CategoryId == ailesi.Value)
                        .OrderByDescending(p => p.Id)
                        .FirstOrDefaultAsync(cancellationToken);
                }
            }
            // With no plan at either level the order keeps no detail rows and 0 is returned.
            if (plan == null)
                return 0;

            // Only active, non-deleted parameters are copied. They are ordered by the plan's
            // Sequence, and ties are broken by Id so the copy order is stable between calls.
            var parametreler = plan.Parameters
                .Where(pp => pp.IsActive && !pp.IsDeleted)
                .OrderBy(pp => pp.Sequence).ThenBy(pp => pp.Id)
                .ToList();
            // A plan whose parameters are all inactive or deleted adds nothing and reports 0, the
            // same as having no plan.
            if (parametreler.Count == 0)
                return 0;

            // Detail rows are renumbered from 1 regardless of the plan's own Sequence values. For
            // example, plan sequences 10, 20, 20 become 1, 2, 3.
            var sira = 0;
            foreach (var pp in parametreler)
            {
                // Rows are only added to the in-memory collection and reach the database when the
                // caller saves the order. Each row starts Pending with no actual value, so a
                // required row blocks a pass until it is measured.
                inspectionOrder.Details.Add(new CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail
                {
                    Sequence = ++sira,
                    ParameterCode = pp.ParameterCode,
                    ParameterName = pp.ParameterName,
                    TestMethod = pp.TestMethod,
                    TargetValue = pp.TargetValue,
                    MinValue = pp.MinValue,
                    MaxValue = pp.MaxValue,
                    UnitOfMeasure = pp.UnitOfMeasure,
                    IsCriticalControl = pp.IsCritical,
                    IsRequired = pp.IsRequired,
                    Result = InspectionResult.Pending,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
            // The count of rows added equals the filtered parameter count.
            return parametreler.Count;
        }
        catch
        {
            // Plan bağlama yardımcı bir işlem: hata is kaydını bozmamalı
            return 0;
        }
    }

    /// <summary>Parametre değeri min–max aralığında mı? Bir taraf boşsa (null) o sınır tanınmaz;
    /// değer yoksa (null) kontrol edilmez (eksik değer ayrı "zorunlu" uyarısıyla yakalanır).</summary>
    public static bool IsWithinLimits(decimal? actualValue, decimal? minValue, decimal? maxValue)
    {
        // A missing measurement never fails the range check. GetPassBlockReason catches missing
        // required values with its own rule.
        if (!actualValue.HasValue) return true;
        // Both bounds are inclusive. With min 40 and max 50, both 40 and 50 pass, while 39.9 and
        // 50.1 fail. A null bound is skipped, so min 40 with no max accepts any value of 40 or
        // more.
        if (minValue.HasValue && actualValue.Value < minValue.Value) return false;
        if (maxValue.HasValue && actualValue.Value > maxValue.Value) return false;
        return true;
    }

    /// <summary>
    /// Bir muayene emrinin "GEÇTİ (Onay)" ile tamamlanmasını engelleyen sebebi döner (varsa).
    /// İki kural:
    ///  1) Zorunlu (IsRequired) parametrelerin her birinin BİR DEĞERİ OLMALI — "geçti" iddiası somut veriye dayanır.
    ///  2) GİRİLMİŞ bir değer min–max dışındaysa (ör. nem %60 girilip 40–50 aralığında) GEÇTİ verilemez;
    ///     bu durumda KALDI (Red) veya ŞARTLI KABUL (karantina) gerekir.
    /// Zorunlu olmayan + hiç girilmemiş parametreler etkilemez; aktif satır yoksa engel yoktur.
    /// Engel yoksa null.
    /// </summary>
    public static string? GetPassBlockReason(IEnumerable<CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail> details)
    {
        // A null sequence is treated like one with no rows, so nothing blocks the pass.
        if (details == null) return null;
        // Inactive or deleted rows are ignored by both rules below. An order with only such rows
        // has no block.
        var satirlar = details.Where(d => d.IsActive && !d.IsDeleted).ToList();
        if (satirlar.Count == 0) return null;

        // Rule 1 is checked first and returns on its own. While any required value is missing,
        // out-of-range values are not reported in the same message.
        var eksikZorunlu = satirlar
            .Where(d => d.IsRequired && !d.ActualValue.HasValue)
            .Select(d => d.ParameterName)
            .ToList();
        if (eksikZorunlu.Count > 0)
            return $"Zorunlu parametre değerleri girilmeden GEÇTİ verilemez. Eksik: {string.Join(", ", eksikZorunlu)}";

        // Rule 2 only looks at rows that have a value, so an empty optional row never blocks. A
        // row with value 0.55 and range 0.4–0.5 becomes "name (değer 0,55, aralık 0,4–0,5)" in
        // Turkish number format.
        var limitDisi = satirlar
            .Where(d => d.ActualValue.HasValue && !IsWithinLimits(d.ActualValue, d.MinValue, d.MaxValue))
            .Select(d => $"{d.ParameterName} ({FormatLimitViolation(d)})")
            .ToList();
        // Every violating row is listed in one message, comma-separated, and the user is pointed
        // to the reject or conditional results instead.
        if (limitDisi.Count > 0)
            return $"Limit dışı parametre varken GEÇTİ verilemez: {string.Join(", ", limitDisi)}. "
                 + "KALDI (Red) veya ŞARTLI KABUL (karantina) seçebilirsiniz.";

        // Null is the only signal that a pass is allowed. Callers test for null rather than for an
        // empty string.
        return null;
    }

    /// <summary>
    /// Muayene açıklamasındaki "[DEPO TESPİTİ: X]" damgasından X etiketini (ör. hasarlı/ıslak/nemli/kayıp)
    /// çıkarır; damga yoksa veya etiket boşsa null. Damgada " — " ile ayrılmış bir not varsa etikete katılmaz.
    /// </summary>
    public static string? DepoTespitiEtiketi(string? inspectionDescription)
    {
        // A null description becomes empty text, so IndexOf finds no marker and null is returned.
        var metin = inspectionDescription ?? "";
        // The search is ordinal, so the marker must match exactly, including case and the dotted
        // capital İ. Only the first occurrence is read.
        var basi = metin.IndexOf(DepoTespitDamgaBasi, StringComparison.Ordinal);
        if (basi < 0) return null;
        // uctan is the index just past the marker, where the label text begins.
        var uctan = basi + DepoTespitDamgaBasi.Length;
        // The closing bracket is searched for only after the marker. Only a bracket strictly after
        // the label start ends the slice; otherwise everything after the marker is taken. For
        // "[DEPO TESPİTİ: Islak] more" the label is "Islak".
        var kapanis = metin.IndexOf(']', uctan);
        var etiket = (kapanis > uctan ? metin[uctan..kapanis] : metin[uctan..]).Trim();
        // "Hasarlı — palet A'da" → etiketten sonra gelen not geçit kontrolünü bozmasın
        var tire = etiket.IndexOf(" — ", StringComparison.Ordinal);
        // The label is already trimmed, so the " — " separator cannot sit at position 0. "Hasarlı
        // — palet A'da" is cut to "Hasarlı", so a free-form note never changes the label that is
        // checked.
        if (tire > 0) etiket = etiket[..tire].Trim();
        // An empty label, for example from "[DEPO TESPİTİ: ]", returns null, so callers treat it
        // as no finding.
        return etiket.Length == 0 ? null : etiket;
    }

    /// <summary>Depo tespiti önce bağlı mal kabul satırının durum kodundan çözülür: kod işaretliyse
    /// etiketi, işaretsiz bir kod varsa null döner. Satır/kod yoksa açıklamadaki damgaya bakılır.
    /// </summary>
    public static async Task<string?> DepoTespitiEtiketiAsync(
        CyriviaDbContext context,
        CYRIVIA.Domain.Entities.Quality.InspectionOrder order,
        CancellationToken cancellationToken = default)
    {
        // Only the receipt-line lookup is guarded. Any exception there falls through to reading
        // the description text below.
        try
        {
            // A null or non-positive receipt line id skips the database and goes straight to the
            // description.
            if (order.GoodsReceiptDetailId is > 0)
            {
                var detayId = order.GoodsReceiptDetailId.Value;
                // Only the condition code is read, without tracking. A missing row gives null,
                // which leads to the description fallback.
                var kod = await context.GoodsReceiptDetails.AsNoTracking()
                    .Where(d => d.Id == detayId).Select(d => d.ConditionCode)
                    .FirstOrDefaultAsync(cancellationToken);
                // When the receipt line's code counts as flagged, the label derived from that code
                // is returned, and any stamp in the description is ignored.
                if (CYRIVIA.Domain.Helpers.ReceiptConditionCodes.Bayrakli(kod))
                    return CYRIVIA.Domain.Helpers.ReceiptConditionCodes.Etiket(kod);
                // A non-blank but unflagged code returns null without looking at the description.
                // Once the receipt line carries a code, a stamp left in the text cannot require a
                // reason.
                if (!string.IsNullOrWhiteSpace(kod)) return null; // kod var ama tespit işaretli değil
            }
        }
        catch { /* tespit çözümlemesi muayene emri işlemini bozmamalı — metin yoluna düş */ }
        // Reached when there is no receipt line, the line has no code, or the lookup threw.
        return DepoTespitiEtiketi(order.Description);
    }

    /// <summary>Plan kurallarına ek olarak: depo durum tespiti varsa GEÇTİ için asgari gerekçe
    /// (5 karakter) zorunludur. Engel yoksa null.</summary>
    public static string? GetPassBlockReason(
        IEnumerable<CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail> details,
        string? depoTespitEtiketi,
        string? gerekce)
    {
        // The plan rules run first and their message takes precedence. The finding check only
        // applies once the measurements themselves would allow a pass.
        var plan = GetPassBlockReason(details);
        if (plan != null) return plan;
        // With no finding label, no reason is required and the pass is allowed.
        if (string.IsNullOrWhiteSpace(depoTespitEtiketi)) return null;
        // The reason is trimmed before counting. "  ok  " counts as 2 characters and still blocks,
        // while a 5-character text passes. A null reason counts as empty.
        if ((gerekce ?? "").Trim().Length >= 5) return null;
        // The message repeats the trimmed finding label so the user sees which finding needs
        // explaining.
        return $"Depo durum tespiti var ({depoTespitEtiketi!.Trim()}) — geçmek için gerekçe girin "
             + $"(en az {5} karakter).";
    }

    /// <summary>"GEÇTİ" kaydının ihlali kullanıcıya anlatmak için: "değer 0.55, aralık 0.4–0.5".</summary>
    private static string FormatLimitViolation(CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail d)
    {
        // Turkish culture makes the decimal separator a comma. The "0.####" format drops trailing
        // zeros and keeps up to four decimals, so 0.5500 prints as 0,55. A missing value or bound
        // prints as "?".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        string Fmt(decimal? v) => v?.ToString("0.####", tr) ?? "?";
        return $"değer {Fmt(d.ActualValue)}, aralık {Fmt(d.MinValue)}–{Fmt(d.MaxValue)}";
    }

    /// <summary>
    /// Creates a Planned, Pending order for one production-to-warehouse handoff and links the
    /// handoff back to it. It needs two saves: the first gives the order its Id, and the second
    /// writes that Id into the handoff. A handoff that already has an order is refused, so this
    /// path creates at most one order per handoff.
    /// </summary>
    public async Task<Result<int>> CreateInspectionOrderAsync(
        int handoffId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Handoff kontrolü
            var handoff = await context.Set<ProductionWarehouseHandoff>()
                .Include(h => h.Product)
                .FirstOrDefaultAsync(h => h.Id == handoffId, cancellationToken);
                
            // A missing handoff returns a failure that includes the requested id.
            if (handoff == null)
                return Result<int>.Failure($"Teslim kaydı bulunamadı: {handoffId}");
                
            // This duplicate guard relies on the handoff's InspectionOrderId. Any value, even one
            // pointing to a completed order, blocks a new order.
            if (handoff.InspectionOrderId.HasValue)
                return Result<int>.Failure("Bu teslim için zaten muayene emri mevcut");

            // Muayene emri oluştur
            var orderNumber = await GenerateOrderNumberAsync(context, cancellationToken);
            
            // Quantity prefers what the warehouse received and falls back to what was produced
            // when ReceivedQuantity is null. The lot number is copied from the handoff so
            // completion can later find the matching stock lot.
            var inspectionOrder = new CYRIVIA.Domain.Entities.Quality.InspectionOrder
            {
                OrderNumber = orderNumber,
                Type = InspectionOrderType.ReceivedProduct,
                ProductId = handoff.ProductId,
                LotNumber = handoff.LotNumber,
                OrderQuantity = handoff.ReceivedQuantity ?? handoff.ProducedQuantity,
                UnitId = handoff.UnitId,
                Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned,
                Result = InspectionResult.Pending,
                OrderDate = DateTime.Today,
                CreatedBy = userId,
                CreatedDate = DateTime.UtcNow,
                IsActive = true
            };

            // Ürüne özel muayene planı varsa parametrelerini emrin satırlarına snapshot'la
            await ApplyInspectionPlanAsync(context, inspectionOrder, handoff.ProductId, cancellationToken);

            // The order is added after the plan is applied, so its detail rows are inserted in the
            // same save.
            context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>().Add(inspectionOrder);
            // The first save gives inspectionOrder its database Id, which the handoff link below
            // needs.
            await context.SaveChangesAsync(cancellationToken);

            // Handoff'u güncelle
            handoff.InspectionOrderId = inspectionOrder.Id;
            // The handoff moves to quality InProgress and to incoming-control status while the
            // inspection is open.
            handoff.QualityStatus = HandoffQualityStatus.InProgress;
            handoff.Status = HandoffStatus.IncomingControl;
            handoff.ModifiedDate = DateTime.UtcNow;
            handoff.ModifiedBy = userId;

            // The second save writes only the handoff changes.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Muayene emri oluşturuldu: {OrderNumber} (Handoff: {HandoffNumber})",
                orderNumber, handoff.HandoffNumber);

            // The new order's Id is returned to the caller.
            return Result<int>.Success(inspectionOrder.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Muayene emri oluşturulurken hata");
            // On failure the exception message is passed back in the Result text, after the full
            // exception has been logged.
            return Result<int>.Failure("Muayene emri oluşturulamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates an order from a production batch. The batch number fills both BatchNumber and
    /// LotNumber. Nothing is written back to the batch and there is no existing-order check, so
    /// each call creates a separate order.
    /// </summary>
    public async Task<Result<int>> CreateInspectionFromBatchAsync(
        int batchId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var batch = await context.Set<CYRIVIA.Domain.Entities.Production.ProductionBatch>()
                .Include(b => b.Product)
                .Include(b => b.Unit)
                .FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);
                
            // A missing batch returns a failure with the requested id.
            if (batch == null)
                return Result<int>.Failure($"Üretim partisi bulunamadı: {batchId}");

            // Muayene emri oluştur
            var orderNumber = await GenerateOrderNumberAsync(context, cancellationToken);
            
            // Quantity uses the produced amount, falling back to the planned amount when
            // ProducedQuantity is null.
            var inspectionOrder = new CYRIVIA.Domain.Entities.Quality.InspectionOrder
            {
                OrderNumber = orderNumber,
                Type = InspectionOrderType.ReceivedProduct,
                ProductId = batch.ProductId,
                BatchNumber = batch.BatchNumber,
                LotNumber = batch.BatchNumber,
                OrderQuantity = batch.ProducedQuantity ?? batch.PlannedQuantity,
                UnitId = batch.UnitId,
                Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned,
                Result = InspectionResult.Pending,
                OrderDate = DateTime.Today,
                CreatedBy = userId,
                CreatedDate = DateTime.UtcNow,
                IsActive = true
            };

            // Ürüne özel muayene planı varsa parametrelerini emrin satırlarına snapshot'la
            await ApplyInspectionPlanAsync(context, inspectionOrder, batch.ProductId, cancellationToken);

            context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>().Add(inspectionOrder);
            // A single save is enough, because no other entity changes on this path.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Parti için muayene emri oluşturuldu: {OrderNumber} (Batch: {BatchNumber})",
                orderNumber, batch.BatchNumber);

            return Result<int>.Success(inspectionOrder.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Parti muayene emri oluşturulurken hata");
            return Result<int>.Failure("Muayene emri oluşturulamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Moves an order to InProgress and records the inspector and start time. Only Completed orders
    /// are refused, so calling it again on an InProgress order overwrites the inspector and start
    /// time.
    /// </summary>
    public async Task<Result> StartInspectionAsync(
        int inspectionOrderId,
        int inspectorId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var order = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .FirstOrDefaultAsync(o => o.Id == inspectionOrderId, cancellationToken);

            if (order == null)
                return Result.Failure($"Muayene emri bulunamadı: {inspectionOrderId}");
                
            // Completed is the only status refused; any other status can be started or restarted.
            if (order.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed)
                return Result.Failure("Muayene zaten tamamlanmış");

            order.Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress;
            order.InspectorId = inspectorId;
            order.ActualStartDate = DateTime.UtcNow;
            order.ModifiedDate = DateTime.UtcNow;
            order.ModifiedBy = inspectorId;

            // Inspector, start time and modification fields are written together in one save.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Muayene başlatıldı: {OrderNumber}", order.OrderNumber);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Muayene başlatılırken hata");
            return Result.Failure("Muayene başlatılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes an order from a free-text result. Unlike CompleteInspectionWithStockAsync, it
    /// updates only the order itself, not stock lots, goods receipts or handoffs.
    /// </summary>
    public async Task<Result> CompleteInspectionAsync(
        int inspectionOrderId,
        CompleteInspectionRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var order = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .FirstOrDefaultAsync(o => o.Id == inspectionOrderId, cancellationToken);

            if (order == null)
                return Result.Failure($"Muayene emri bulunamadı: {inspectionOrderId}");
                
            // The completed check comes before mapping, so a second completion is refused whatever
            // result is sent.
            if (order.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed)
                return Result.Failure("Muayene zaten tamamlanmış");

            // String'i enum'a çevir
            var mappedResult = request.Result.ToLowerInvariant() switch
            {
                "approved" or "pass" => InspectionResult.Approved,
                "rejected" or "fail" => InspectionResult.Rejected,
                "conditional" => InspectionResult.Conditional,
                _ => InspectionResult.Pending
            };

            // Hard-block: "GEÇTİ" sonucu eksik zorunlu değer, limit dışı değer veya
            // gerekçesiz depo tespiti varken verilemez.
            if (mappedResult == InspectionResult.Approved)
            {
                // The detail rows are loaded untracked just for the gate, because the order was
                // loaded without them. Result text other than the listed values maps to Pending;
                // such a call skips the gate and still completes the order with a Pending result.
                var details = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail>().AsNoTracking()
                    .Where(d => d.InspectionOrderId == order.Id).ToListAsync(cancellationToken);
                // The finding comes from the receipt line's code or the description stamp, and
                // request.Notes serves as the reason for passing despite it.
                var depoTespiti = await DepoTespitiEtiketiAsync(context, order, cancellationToken);
                // The combined gate reports plan-rule problems first, then the missing reason for
                // a finding.
                var passBlock = GetPassBlockReason(details, depoTespiti, request.Notes);
                if (passBlock != null)
                    return Result.Failure(passBlock);
            }

            // Status, result and notes are set only after the gate has allowed the result.
            order.Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed;
            order.Result = mappedResult;
            // Notes are replaced with request.Notes even when it is null. The stock path keeps the
            // old notes on blank input.
            order.Notes = request.Notes;
            // The inspector from the request replaces whoever started the inspection.
            order.InspectorId = request.InspectedBy;
            order.ActualEndDate = DateTime.UtcNow;
            order.ModifiedDate = DateTime.UtcNow;
            order.ModifiedBy = request.InspectedBy;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Muayene tamamlandı: {OrderNumber}, Sonuç: {Result}",
                order.OrderNumber, request.Result);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Muayene tamamlanırken hata");
            return Result.Failure("Muayene tamamlanamadı: " + ex.Message);
        }
    }
    
    #endregion

    #region Karar → evrak/stok kapanışı

    /// <summary>
    /// Muayene kararını ATOMİK olarak tamamlar: muayene durumu + lot kalite statüsü + mal kabul belgesi
    /// durumu + teslim kayıtlarının kalite sonucu tek SaveChanges'te yazılır.
    /// "Geçti" kararı GetPassBlockReason kurallarına aykırıysa kayıt yapılmaz.
    /// </summary>
    public async Task<Result<InspectionCompletionInfo>> CompleteInspectionWithStockAsync(
        int inspectionOrderId,
        InspectionResult inspectionResult,
        int userId,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Every write below goes through this one context, so the single save at the end
            // covers them all.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Details are included so the pass gate reads the order's rows without another query.
            // Product is loaded only for the name in the returned info.
            var order = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Include(io => io.Product)
                .Include(io => io.Details)
                .FirstOrDefaultAsync(io => io.Id == inspectionOrderId, cancellationToken);

            if (order == null)
                return Result<InspectionCompletionInfo>.Failure($"Muayene emri bulunamadı: {inspectionOrderId}");
            if (order.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed)
                return Result<InspectionCompletionInfo>.Failure("Muayene zaten tamamlanmış.");

            // Hard-block: "Geçti" kararı planlı ölçüm değerlerine veya depo tespitine aykırıysa verilemez
            if (inspectionResult == InspectionResult.Approved)
            {
                // The gate uses the loaded Details and the notes passed in as the reason. A
                // refused pass returns before anything is modified.
                var depoTespiti = await DepoTespitiEtiketiAsync(context, order, cancellationToken);
                var passBlock = GetPassBlockReason(order.Details, depoTespiti, notes);
                if (passBlock != null)
                    return Result<InspectionCompletionInfo>.Failure(passBlock);
            }

            // 1) Muayene emri durumu
            order.Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed;
            // The order gets the result passed in as is; a Pending result still marks the order
            // Completed.
            order.Result = inspectionResult;
            order.ActualEndDate = DateTime.Now;
            order.ModifiedDate = DateTime.Now;
            order.ModifiedBy = userId;
            // userId is recorded as inspector only when none was recorded when the inspection
            // started.
            order.InspectorId ??= userId;
            // Notes change only when new non-blank text is given; otherwise the earlier notes
            // stay.
            if (!string.IsNullOrWhiteSpace(notes))
                order.Notes = notes;

            // 2) Lot kalite statüsü güncelle
            if (!string.IsNullOrEmpty(order.LotNumber))
            {
                // The lot number and product id are copied into locals and used as filter values
                // in the query below.
                var lotNo = order.LotNumber;
                var productId = order.ProductId;
                // Only a lot still Pending for this product and lot number is touched. A lot
                // already approved, rejected or quarantined is left alone. When several match,
                // only the first returned is changed.
                var lot = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                    .FirstOrDefaultAsync(l => l.LotNumber == lotNo
                                              && l.ProductId == productId
                                              && l.QualityStatus == CYRIVIA.Domain.Enums.QualityStatus.Pending,
                                         cancellationToken);
                if (lot != null)
                {
                    if (inspectionResult == InspectionResult.Approved)
                    {
                        lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Approved;
                        // Approval makes the whole lot usable. A lot of 100 with 0 available and
                        // 100 in quarantine ends with 100 available and 0 in quarantine.
                        lot.AvailableQuantity = lot.Quantity; // karantina/Bekliyor daralması geri açılır
                        lot.QuarantineQuantity = 0;
                    }
                    else if (inspectionResult == InspectionResult.Rejected)
                    {
                        lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Rejected;
                        // Rejection zeroes the available quantity and leaves the quarantine
                        // quantity as it was.
                        lot.AvailableQuantity = 0; // satılamaz/kullanılamaz
                    }
                    else if (inspectionResult == InspectionResult.Conditional)
                    {
                        // A conditional acceptance puts the lot into Quarantine with nothing
                        // available. A Pending result matches none of these branches, so the lot
                        // stays Pending.
                        lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Quarantine;
                        lot.AvailableQuantity = 0;
                    }
                }
            }

            // 3) Mal kabul belgesi durumu
            string? belgeDurumu = null;
            // Orders not tied to a goods receipt skip the document step, and belgeDurumu stays
            // null.
            if (order.GoodsReceiptId != null)
            {
                var grId = order.GoodsReceiptId.Value;
                // Loads every order on the same receipt, tracked. The current order is already
                // tracked, so EF Core returns that same instance in the list.
                var digerEmirler = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                    .Where(io => io.GoodsReceiptId == grId)
                    .ToListAsync(cancellationToken);
                var aktifEmir = digerEmirler.FirstOrDefault(io => io.Id == inspectionOrderId);
                // The result is set again on the listed instance, so the All checks below see this
                // order as Completed with its new result.
                if (aktifEmir != null)
                {
                    aktifEmir.Status = CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed;
                    aktifEmir.Result = inspectionResult;
                }

                // Belgeye bağlı tüm muayene emirleri tamamlandıysa belge durumu kesinleşir
                if (digerEmirler.All(io => io.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Completed))
                {
                    // Reached only when every order on the receipt is now Completed. Until the
                    // last one finishes, the receipt status stays unchanged and belgeDurumu stays
                    // null.
                    var grMuayene = await context.Set<CYRIVIA.Domain.Entities.Purchasing.GoodsReceipt>()
                        .FirstOrDefaultAsync(r => r.Id == grId, cancellationToken);
                    if (grMuayene != null)
                    {
                        // Conditional counts as passing for the receipt. Orders that are all
                        // Approved or Conditional give QC_APPROVED; any Rejected or Pending result
                        // among them gives QC_REJECTED.
                        var tumuGecti = digerEmirler.All(io =>
                            io.Result == InspectionResult.Approved || io.Result == InspectionResult.Conditional);
                        grMuayene.Status = tumuGecti ? "QC_APPROVED" : "QC_REJECTED";
                        belgeDurumu = grMuayene.Status;
                    }
                }
            }

            // 4) Bu muayene emrine bağlı (iptal edilmemiş) teslim kayıtlarına kalite sonucu yazılır
            var handoffQualityStatus = inspectionResult switch
            {
                InspectionResult.Approved => (HandoffQualityStatus?)HandoffQualityStatus.Approved,
                InspectionResult.Rejected => HandoffQualityStatus.Rejected,
                InspectionResult.Conditional => HandoffQualityStatus.Conditional,
                _ => null
            };
            // A Pending result maps to null, so handoff records are left untouched.
            if (handoffQualityStatus.HasValue)
            {
                var orderId = inspectionOrderId;
                // Every non-cancelled handoff linked to this order gets the quality result;
                // cancelled ones keep their old status.
                var teslimler = await context.Set<ProductionWarehouseHandoff>()
                    .Where(h => h.InspectionOrderId == orderId && h.Status != HandoffStatus.Cancelled)
                    .ToListAsync(cancellationToken);
                foreach (var t in teslimler)
                {
                    t.QualityStatus = handoffQualityStatus.Value;
                    t.ModifiedDate = DateTime.Now;
                    t.ModifiedBy = userId;
                }
                // Logs only when at least one handoff was updated, listing their handoff numbers.
                if (teslimler.Count > 0)
                {
                    _logger.LogInformation(
                        "Muayene {OrderNumber}: kalite sonucu {Sonuc} → {Adet} teslim kaydına yazıldı ({Numaralar}).",
                        order.OrderNumber, handoffQualityStatus.Value, teslimler.Count,
                        string.Join(", ", teslimler.Select(h => h.HandoffNumber)));
                }
            }

            // One save commits the order, lot, receipt and handoff changes together. EF Core wraps
            // SaveChanges in a transaction on relational providers, so a failure writes none of
            // them.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Muayene tamamlandı (stok+belge): {OrderNumber}, Sonuç: {Result}",
                order.OrderNumber, inspectionResult);

            // GoodsReceiptStatus is filled only when this call settled the receipt's status.
            // Otherwise it is null, even for an order that has a receipt.
            return Result<InspectionCompletionInfo>.Success(new InspectionCompletionInfo
            {
                InspectionOrderId = order.Id,
                OrderNumber = order.OrderNumber,
                ProductName = order.Product?.ProductName ?? "Ürün",
                Result = inspectionResult,
                GoodsReceiptId = order.GoodsReceiptId,
                GoodsReceiptStatus = belgeDurumu
            });
        }
        catch (Exception ex)
        {
            // The log entry carries the order id, since the order may not have been loaded when
            // the error happened.
            _logger.LogError(ex, "Muayene tamamlanırken hata (#{Id})", inspectionOrderId);
            return Result<InspectionCompletionInfo>.Failure("Muayene tamamlanamadı: " + ex.Message);
        }
    }

    #endregion

    #region Stock Quality Operations
    
    /// <summary>
    /// Sets a lot's quality status directly, with no inspection order involved and no change to its
    /// quantities. The current status is not checked, so even a Rejected lot can be approved here.
    /// </summary>
    public async Task<Result> ApproveInventoryAsync(
        int lotId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var lot = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                .FirstOrDefaultAsync(l => l.Id == lotId, cancellationToken);

            if (lot == null)
                return Result.Failure($"Stok lotu bulunamadı: {lotId}");

            lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Approved;
            lot.ModifiedDate = DateTime.UtcNow;
            lot.ModifiedBy = userId;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Stok lotu onaylandı: {LotNumber}", lot.LotNumber);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok lotu onaylanırken hata");
            return Result.Failure("Stok lotu onaylanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as approval, but it sets Rejected. The available and quarantine quantities stay
    /// as they are, unlike the rejection branch in CompleteInspectionWithStockAsync.
    /// </summary>
    public async Task<Result> RejectInventoryAsync(
        int lotId,
        string reason,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var lot = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                .FirstOrDefaultAsync(l => l.Id == lotId, cancellationToken);

            if (lot == null)
                return Result.Failure($"Stok lotu bulunamadı: {lotId}");

            lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Rejected;
            lot.ModifiedDate = DateTime.UtcNow;
            lot.ModifiedBy = userId;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Stok lotu reddedildi: {LotNumber}", lot.LotNumber);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok lotu reddedilirken hata");
            return Result.Failure("Stok lotu reddedilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Same pattern again with Quarantine status. The quantities are not moved, so available stock
    /// is unchanged by this call alone.
    /// </summary>
    public async Task<Result> QuarantineInventoryAsync(
        int lotId,
        string reason,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var lot = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                .FirstOrDefaultAsync(l => l.Id == lotId, cancellationToken);

            if (lot == null)
                return Result.Failure($"Stok lotu bulunamadı: {lotId}");

            lot.QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Quarantine;
            lot.ModifiedDate = DateTime.UtcNow;
            lot.ModifiedBy = userId;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Stok lotu karantinaya alındı: {LotNumber}", lot.LotNumber);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok lotu karantinaya alınırken hata");
            return Result.Failure("Stok lotu karantinaya alınamadı: " + ex.Message);
        }
    }
    
    #endregion

    #region Queries
    
    /// <summary>
    /// Lists Planned and InProgress orders, oldest first. Product and Unit are loaded so the
    /// projection can fall back to empty strings when either is missing. The lot column shows
    /// LotNumber, then BatchNumber, then empty.
    /// </summary>
    public async Task<Result<IEnumerable<PendingInspectionDto>>> GetPendingInspectionsAsync(
        int? warehouseId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var orders = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Include(o => o.Product)
                .Include(o => o.Unit)
                .Where(o => o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned || o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress)
                .OrderBy(o => o.CreatedDate)
                .ToListAsync(cancellationToken);

            // Select is deferred, so the DTOs are built whenever the caller enumerates the result.
            // The projection reads only entities already loaded by the query above.
            var result = orders.Select(o => new PendingInspectionDto
            {
                InspectionOrderId = o.Id,
                InspectionNumber = o.OrderNumber,
                ProductId = o.ProductId,
                ProductCode = o.Product?.ProductCode ?? "",
                ProductName = o.Product?.ProductName ?? "",
                LotNumber = o.LotNumber ?? o.BatchNumber ?? "",
                Quantity = o.OrderQuantity,
                UnitCode = o.Unit?.UnitCode ?? "",
                Status = o.Status.ToString(),
                CreatedDate = o.CreatedDate,
                AssignedInspectorId = o.InspectorId
            });

            return Result<IEnumerable<PendingInspectionDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bekleyen muayeneler alınırken hata");
            return Result<IEnumerable<PendingInspectionDto>>.Failure("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Overdue means still Planned or InProgress and created more than 24 hours ago, measured
    /// against UTC now. The create methods stamp CreatedDate in UTC, so the two compare directly.
    /// </summary>
    public async Task<Result<IEnumerable<PendingInspectionDto>>> GetOverdueInspectionsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // For example, at 14:00 UTC only open orders created before 14:00 UTC the day before
            // are counted.
            var cutoffTime = DateTime.UtcNow.AddHours(-24);

            var orders = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Include(o => o.Product)
                .Include(o => o.Unit)
                .Where(o => (o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned || o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress) && o.CreatedDate < cutoffTime)
                .OrderBy(o => o.CreatedDate)
                .ToListAsync(cancellationToken);

            var result = orders.Select(o => new PendingInspectionDto
            {
                InspectionOrderId = o.Id,
                InspectionNumber = o.OrderNumber,
                ProductId = o.ProductId,
                ProductCode = o.Product?.ProductCode ?? "",
                ProductName = o.Product?.ProductName ?? "",
                LotNumber = o.LotNumber ?? o.BatchNumber ?? "",
                Quantity = o.OrderQuantity,
                UnitCode = o.Unit?.UnitCode ?? "",
                Status = o.Status.ToString(),
                CreatedDate = o.CreatedDate,
                AssignedInspectorId = o.InspectorId
            });

            return Result<IEnumerable<PendingInspectionDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Süresi geçmiş muayeneler alınırken hata");
            return Result<IEnumerable<PendingInspectionDto>>.Failure("Hata: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Builds the dashboard from several separate queries on one context: open and overdue counts,
    /// today's completions, up to ten oldest open orders, and a daily trend.
    /// </summary>
    public async Task<Result<QualityDashboardDto>> GetDashboardDataAsync(
        int? warehouseId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // "Today" is the UTC calendar date; the completion and trend filters below compare
            // ActualEndDate against it.
            var today = DateTime.UtcNow.Date;
            var cutoffTime = DateTime.UtcNow.AddHours(-24);

            // Bekleyen muayeneler sayısı
            var pendingCount = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .CountAsync(o => o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned || 
                                o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress,
                    cancellationToken);

            // Süresi geçmiş muayeneler sayısı
            var overdueCount = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .CountAsync(o => (o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned || 
                                  o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress) && 
                                 o.CreatedDate < cutoffTime,
                    cancellationToken);

            // Bugün tamamlanan
            var completedToday = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Where(o => o.ActualEndDate.HasValue && o.ActualEndDate.Value.Date == today)
                .ToListAsync(cancellationToken);

            // Completed today means ActualEndDate falls on today's UTC date. The orders are loaded
            // rather than counted, so the three counts come from one query.
            var completedTodayCount = completedToday.Count;
            var approvedTodayCount = completedToday.Count(o => o.Result == InspectionResult.Approved);
            var rejectedTodayCount = completedToday.Count(o => o.Result == InspectionResult.Rejected);

            // The pass rate is approved orders over all orders completed today, as a percentage;
            // Conditional and other results count in the total only. 3 approved out of 4 gives 75,
            // and no completions gives 0.
            var passRate = completedTodayCount > 0 
                ? (decimal)approvedTodayCount / completedTodayCount * 100 
                : 0;

            // Son bekleyenler (liste için)
            var recentPending = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Include(o => o.Product)
                .Include(o => o.Unit)
                .Where(o => o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.Planned || 
                           o.Status == CYRIVIA.Domain.Entities.Quality.InspectionOrderStatus.InProgress)
                .OrderBy(o => o.CreatedDate)
                .Take(10)
                .Select(o => new PendingInspectionDto
                {
                    InspectionOrderId = o.Id,
                    InspectionNumber = o.OrderNumber,
                    ProductId = o.ProductId,
                    ProductCode = o.Product.ProductCode,
                    ProductName = o.Product.ProductName,
                    LotNumber = o.LotNumber ?? o.BatchNumber ?? "",
                    Quantity = o.OrderQuantity,
                    UnitCode = o.Unit.UnitCode,
                    Status = o.Status.ToString(),
                    CreatedDate = o.CreatedDate
                })
                .ToListAsync(cancellationToken);

            // Trend verileri (son 7 gün)
            var weekAgo = today.AddDays(-7);
            // Groups completions from weekAgo through today by the calendar date of ActualEndDate.
            // That range covers eight dates, and a day with no completions has no entry rather
            // than a zero row.
            var trendData = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
                .Where(o => o.ActualEndDate.HasValue && o.ActualEndDate.Value.Date >= weekAgo)
                .GroupBy(o => o.ActualEndDate!.Value.Date)
                .Select(g => new QualityTrendDto
                {
                    Date = g.Key,
                    TotalInspected = g.Count(),
                    Approved = g.Count(o => o.Result == InspectionResult.Approved),
                    Rejected = g.Count(o => o.Result == InspectionResult.Rejected)
                })
                .OrderBy(t => t.Date)
                .ToListAsync(cancellationToken);

            // The pass rate is filled in memory after the query, with the same formula as today's
            // rate. Each group has at least one order, so the zero guard only protects the
            // division.
            foreach (var trend in trendData)
            {
                trend.PassRate = trend.TotalInspected > 0 
                    ? (decimal)trend.Approved / trend.TotalInspected * 100 
                    : 0;
            }

            // RecentPending holds at most ten of the oldest open orders; its ProductCode,
            // ProductName and UnitCode come from the query projection.
            var dashboard = new QualityDashboardDto
            {
                PendingCount = pendingCount,
                OverdueCount = overdueCount,
                CompletedTodayCount = completedTodayCount,
                ApprovedTodayCount = approvedTodayCount,
                RejectedTodayCount = rejectedTodayCount,
                PassRate = passRate,
                RecentPending = recentPending,
                WeeklyTrend = trendData
            };

            return Result<QualityDashboardDto>.Success(dashboard);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dashboard verileri alınırken hata");
            return Result<QualityDashboardDto>.Failure("Hata: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Decides from certification flags only: a product that is halal or organic certified needs a
    /// check. An unknown product, or any exception, gives false.
    /// </summary>
    public async Task<bool> IsQualityCheckRequiredAsync(
        int productId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Ürünün muayene gerektirip gerektirmediğini kontrol et
            var product = await context.Products
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);

            // A missing product means no check is required.
            if (product == null)
                return false;

            // Helal veya Organik sertifikalı ürünler için her zaman kalite kontrol gerekir
            return product.IsHalalCertified || product.IsOrganicCertified;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes measured values to an order's detail rows and derives each row's result and
    /// deviation. Only rows whose Id is a key in the dictionary change. Keys for other orders' rows
    /// have no effect, because only this order's rows are loaded. A null value clears an earlier
    /// measurement.
    /// </summary>
    public async Task<Result> SaveParameterValuesAsync(
        int inspectionOrderId,
        IReadOnlyDictionary<int, decimal?> valuesByDetailId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var orderId = inspectionOrderId;
            var detayListesi = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrderDetail>()
                .Where(d => d.InspectionOrderId == orderId)
                .ToListAsync(cancellationToken);
            // One timestamp is shared by every row changed in this call.
            var simdi = DateTime.Now;
            foreach (var d in detayListesi)
            {
                // Rows without a dictionary entry keep their current value, result and timestamps.
                if (!valuesByDetailId.TryGetValue(d.Id, out var deger))
                    continue;
                d.ActualValue = deger;
                if (deger.HasValue)
                {
                    // Gerçek ölçümün kararı: spec min-max aralığı (GEÇTİ ↔ KALDI)
                    var gecti = IsWithinLimits(deger, d.MinValue, d.MaxValue);
                    // The row result follows the inclusive range check. With range 40–50, a value
                    // of 45 is Approved and 55 is Rejected. With no bounds, any value is Approved.
                    d.Result = gecti ? InspectionResult.Approved
                                     : InspectionResult.Rejected;
                    // Deviation is actual minus target: actual 48 with target 45 gives 3. Without
                    // a target it is null.
                    d.Deviation = d.TargetValue.HasValue ? deger.Value - d.TargetValue.Value : (decimal?)null;
                    // The percentage is relative to the target and rounded to 2 decimals with
                    // Math.Round's default midpoint-to-even rule: 3 / 45 × 100 = 6.67. A zero
                    // target gives null instead of dividing by zero.
                    d.DeviationPercent = d.TargetValue.HasValue && d.TargetValue.Value != 0 && d.Deviation.HasValue
                        ? Math.Round(d.Deviation.Value / d.TargetValue.Value * 100, 2)
                        : (decimal?)null;
                    d.TestedAt = simdi;
                    d.TestedById = userId;
                }
                else
                {
                    // Boşaltıldı → değer geri alındı, karar bekliyor
                    d.Result = InspectionResult.Pending;
                    // Clearing a value also clears every derived field and tester stamp, so the
                    // row reads as never measured.
                    d.Deviation = null;
                    d.DeviationPercent = null;
                    d.TestedAt = null;
                    d.TestedById = null;
                }
                // ModifiedDate is stamped on every row found in the dictionary, including cleared
                // ones.
                d.ModifiedDate = simdi;
            }
            // All row changes are written in a single save.
            await context.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Muayene parametre değerleri kaydedilemedi (#{Id})", inspectionOrderId);
            return Result.Failure("Değer kaydetme hatası: " + ex.Message);
        }
    }

    #endregion

    #region Private Methods
    
    /// <summary>
    /// Builds the next order number for today's UTC date in the form INS-yyyyMMdd-NNNN. The highest
    /// existing number with today's prefix is found by string ordering, which matches numeric order
    /// while suffixes keep the same width.
    /// </summary>
    internal static async Task<string> GenerateOrderNumberAsync(CyriviaDbContext context, CancellationToken cancellationToken)
    {
        var today = DateTime.UtcNow;
        var prefix = $"INS-{today:yyyyMMdd}-";
        
        var lastOrder = await context.Set<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
            .Where(o => o.OrderNumber.StartsWith(prefix))
            .OrderByDescending(o => o.OrderNumber)
            .Select(o => o.OrderNumber)
            .FirstOrDefaultAsync(cancellationToken);

        int nextNumber = 1;
        // A suffix that doesn't parse as an integer makes numbering start again at 1. A last
        // number ending in -0007 gives -0008.
        if (!string.IsNullOrEmpty(lastOrder) && int.TryParse(lastOrder.Substring(prefix.Length), out int lastNumber))
        {
            nextNumber = lastNumber + 1;
        }

        // D4 pads to at least four digits, so 8 becomes 0008. Numbers past 9999 print with more
        // digits.
        return $"{prefix}{nextNumber:D4}";
    }
    
    #endregion
}
