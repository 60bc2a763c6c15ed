/*
 * Approves a pending goods receipt inside one database transaction. ApproveAsync first reads the
 * shelf-life gate result and then loads the receipt. For each accepted line without a lot it
 * creates a pending-quality lot at the quarantine location plus a receipt transaction, saves to
 * obtain lot Ids, and opens one incoming inspection per lot. It then sets the receipt status,
 * recalculates the linked purchase order's delivered quantities and statuses, and commits.
 * Afterwards it builds a summary of condition-flagged lines and of lines lotted despite the
 * shelf-life gate; any exception becomes a failed result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Quality;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>Bekleyen mal kabulün onayı: stok (karantina lotları) ve giriş muayeneleri açılır.</summary>
public interface IGoodsReceiptApprovalService
{
    Task<Result<GoodsReceiptApprovalInfo>> ApproveAsync(int receiptId, int userId, CancellationToken ct = default);
}

/// <summary>
/// Mal kabul onayı. Kabul edilen miktarı olan her satır için depoda kalite onayı bekleyen
/// (Pending) bir lot, bir giriş stok hareketi ve bir giriş muayene emri oluşturulur; lot, deponun
/// karantina alanı tanımlıysa oraya konur. Hiç satır kabul edilmediyse belge stok oluşmadan
/// QC_REJECTED olur, aksi halde WAITING_QC. Sipariş satırlarının teslim miktarı ve sipariş durumu
/// canlı kabullerden yeniden hesaplanır. Geri alma (GoodsReceiptRollbackService) bunların tersidir.
/// </summary>
public class GoodsReceiptApprovalService : IGoodsReceiptApprovalService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when it is null, the quarantine location is resolved through the static
    /// WarehouseZoneResolver on the same context.
    /// </summary>
    private readonly IWarehouseZoneResolver? _zoneResolver;
    private readonly ILogger<GoodsReceiptApprovalService>? _logger;

    public GoodsReceiptApprovalService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IWarehouseZoneResolver? zoneResolver,
        ILogger<GoodsReceiptApprovalService>? logger)
    {
        _contextFactory = contextFactory;
        _zoneResolver = zoneResolver;
        _logger = logger;
    }

    public async Task<Result<GoodsReceiptApprovalInfo>> ApproveAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        // Every exception, including those from the gate and the zone resolver, is logged and
        // turned into a failure carrying the innermost exception's message.
        try
        {
            // SKT kapısı lotlanmamış satırlara bakar, bu yüzden lotlar açılmadan önce okunur.
            var sktSonuc = await ReceiptShelfLifeGate.DegerlendirAsync(_contextFactory, receiptId, ct);
            // Holds the Ids of lines the gate marks KapiGerekli; if the gate fails or returns no
            // data, the set is empty and no shelf-life warning appears, but approval still goes
            // ahead.
            var sktNegatif = sktSonuc.IsSuccess && sktSonuc.Data != null
                ? sktSonuc.Data.Where(s => s.KapiGerekli).Select(s => s.DetailId).ToHashSet()
                : new HashSet<int>();

            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var receipt = await context.GoodsReceipts
                .Include(r => r.Details).ThenInclude(d => d.Product)
                .Include(r => r.Supplier)
                .Include(r => r.PurchaseOrder)
                .FirstOrDefaultAsync(r => r.Id == receiptId && !r.IsDeleted, ct);
            if (receipt == null)
                return Result<GoodsReceiptApprovalInfo>.Failure("Mal kabul kaydı bulunamadı.");
            // Compared case-insensitively; only PENDING passes, so a receipt already moved to
            // WAITING_QC or QC_REJECTED cannot be approved a second time.
            if (!string.Equals(receipt.Status, "PENDING", StringComparison.OrdinalIgnoreCase))
                return Result<GoodsReceiptApprovalInfo>.Failure($"Yalnız bekleyen (PENDING) mal kabul onaylanabilir; durum: {receipt.Status}.");
            // Soft-deleted lines are ignored, and the rest are ordered by line number so lots,
            // transactions and inspections are created in line order.
            var satirlar = receipt.Details.Where(d => !d.IsDeleted).OrderBy(d => d.LineNumber).ToList();
            if (satirlar.Count == 0)
                return Result<GoodsReceiptApprovalInfo>.Failure("Mal kabulde satır yok.");

            // Resolved once per receipt, before the transaction, and used as the location of every
            // new lot.
            var karantinaId = _zoneResolver != null
                ? await _zoneResolver.ResolveDefaultLocationIdAsync(receipt.WarehouseId, SpecialAreas.KeyQuarantine, null, ct)
                : await WarehouseZoneResolver.ResolveAsync(context, receipt.WarehouseId, SpecialAreas.KeyQuarantine, null, ct);

            // Everything written from here until CommitAsync is discarded if any step throws,
            // because the transaction is then disposed without being committed.
            await using var tx = await context.Database.BeginTransactionAsync(ct);
            var simdi = DateTime.UtcNow;
            var lotlar = new List<(GoodsReceiptDetail Satir, InventoryLot Lot)>();
            // Lines with zero or negative accepted quantity get nothing, and lines that already
            // hold a lot are skipped, so no line is lotted twice.
            foreach (var satir in satirlar.Where(s => s.AcceptedQuantity > 0 && s.InventoryLotId == null))
            {
                var lotNo = satir.InternalLotNumber ?? satir.SupplierLotNumber ?? $"{receipt.ReceiptNumber}-{satir.LineNumber}";
                // The whole accepted quantity is both total and available, and quality stays
                // Pending until inspection.
                var lot = new InventoryLot
                {
                    WarehouseId = receipt.WarehouseId,
                    LocationId = karantinaId,
                    ProductId = satir.ProductId,
                    LotNumber = lotNo,
                    ManufacturingDate = satir.ManufacturingDate,
                    ExpiryDate = satir.ExpiryDate,
                    Quantity = satir.AcceptedQuantity,
                    AvailableQuantity = satir.AcceptedQuantity,
                    UnitId = satir.UnitId,
                    QualityStatus = QualityStatus.Pending,
                    SourceType = "GoodsReceipt",
                    SourceReferenceId = receipt.Id,
                    ReceivedDate = receipt.ReceiptDate,
                    CreatedBy = userId,
                    CreatedDate = simdi,
                    IsActive = true
                };
                context.Set<InventoryLot>().Add(lot);
                // The chosen number is written back so that the line and its lot share it.
                satir.InternalLotNumber = lotNo;
                lotlar.Add((satir, lot));

                context.Set<InventoryTransaction>().Add(new InventoryTransaction
                {
                    TransactionDate = simdi,
                    TransactionType = InventoryTransactionType.Receipt,
                    WarehouseId = receipt.WarehouseId,
                    ProductId = satir.ProductId,
                    LotNumber = lotNo,
                    Quantity = satir.AcceptedQuantity,
                    UnitId = satir.UnitId,
                    ReferenceType = "GoodsReceipt",
                    ReferenceId = receipt.Id,
                    TransactedBy = userId,
                    CreatedBy = userId
                });
            }
            // This save assigns the lot Ids that the next loop writes into the lines and
            // inspections depend on.
            await context.SaveChangesAsync(ct);

            foreach (var (satir, lot) in lotlar)
            {
                satir.InventoryLotId = lot.Id;
                // One incoming inspection per new lot, tied to the receipt and line; a flagged
                // condition code puts its label into the description.
                var muayene = new InspectionOrder
                {
                    OrderNumber = await QualityGateService.GenerateOrderNumberAsync(context, ct),
                    Type = InspectionOrderType.Incoming,
                    ProductId = satir.ProductId,
                    LotNumber = lot.LotNumber,
                    OrderQuantity = satir.AcceptedQuantity,
                    UnitId = satir.UnitId,
                    GoodsReceiptId = receipt.Id,
                    GoodsReceiptDetailId = satir.Id,
                    Status = InspectionOrderStatus.Planned,
                    Result = InspectionResult.Pending,
                    OrderDate = DateTime.Today,
                    Description = ReceiptConditionCodes.Bayrakli(satir.ConditionCode)
                        ? "Depo tespiti: " + ReceiptConditionCodes.Etiket(satir.ConditionCode)
                        : null,
                    CreatedBy = userId,
                    CreatedDate = simdi,
                    IsActive = true
                };
                // The product's inspection plan is applied to the order before it is added to the
                // context.
                await QualityGateService.ApplyInspectionPlanAsync(context, muayene, satir.ProductId, ct);
                context.Set<InspectionOrder>().Add(muayene);
                // Numara bir sonraki muayene için okunabilsin diye her emir ayrı yazılır.
                await context.SaveChangesAsync(ct);
            }

            // Only lots created in this call are counted, so a receipt whose lines produced no lot
            // becomes QC_REJECTED with no stock.
            receipt.Status = lotlar.Count > 0 ? "WAITING_QC" : "QC_REJECTED";
            receipt.ModifiedBy = userId;
            receipt.ModifiedDate = simdi;
            await context.SaveChangesAsync(ct);

            // Only purchase order lines linked from receipt lines are recalculated, plus the
            // header order when its Id is positive; both sets feed the quantity recalculation and
            // the status refresh.
            var siparisDetayIdler = satirlar.Where(s => s.OrderDetailId.HasValue).Select(s => s.OrderDetailId!.Value).ToHashSet();
            var siparisIdler = new HashSet<int>();
            if (receipt.PurchaseOrderId is > 0) siparisIdler.Add(receipt.PurchaseOrderId.Value);
            await GoodsReceiptRollbackService.SiparisTeslimMiktariniYenidenHesaplaAsync(context, siparisDetayIdler, siparisIdler, ct);
            await GoodsReceiptRollbackService.SiparisDurumlariniTazeleAsync(context, siparisIdler, ct);
            // Saved and committed together with the lots and inspections, so order figures cannot
            // reflect a half-approved receipt.
            await context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Built after commit from in-memory data; flagged lines include lines with no accepted
            // quantity, while the shelf-life list only has lines that actually received a lot.
            var bayrakli = satirlar.Where(s => ReceiptConditionCodes.Bayrakli(s.ConditionCode)).ToList();
            var sktKabul = lotlar.Where(l => sktNegatif.Contains(l.Satir.Id)).Select(l => l.Satir).ToList();
            var info = new GoodsReceiptApprovalInfo
            {
                ReceiptId = receipt.Id,
                ReceiptNumber = receipt.ReceiptNumber,
                SupplierName = receipt.Supplier?.CompanyName ?? "Bilinmiyor",
                OrderNumber = receipt.PurchaseOrder?.OrderNumber ?? "-",
                DetailCount = satirlar.Count,
                ConditionFlaggedCount = bayrakli.Count,
                ConditionLabels = bayrakli.Select(s => ReceiptConditionCodes.Etiket(s.ConditionCode)).Distinct().ToList(),
                ConditionDetails = bayrakli.Select(s =>
                    $"Satır {s.LineNumber} {s.Product?.ProductName}: {ReceiptConditionCodes.Etiket(s.ConditionCode)}" +
                    (string.IsNullOrWhiteSpace(s.ConditionNote) ? "" : " — " + s.ConditionNote)).ToList(),
                HasScrapCandidate = bayrakli.Any(s => ReceiptConditionCodes.Normalize(s.ConditionCode) == ReceiptConditionCodes.ScrapCandidate),
                HasExpiredAccepted = sktKabul.Count > 0,
                NotAcceptedLineCount = satirlar.Count(s => s.AcceptedQuantity <= 0),
                LottedLineCount = lotlar.Count,
                ReceiptStatus = receipt.Status
            };
            // The summary and warning texts are filled only when there is something to report.
            if (bayrakli.Count > 0)
                info.ConditionSummary = $"{bayrakli.Count} satırda depo tespiti: {string.Join(", ", info.ConditionLabels)}";
            if (sktKabul.Count > 0)
                info.ConditionWarning = "Raf ömrü kabul eşiğinin altında kabul edilen satır var: " +
                    string.Join(", ", sktKabul.Select(s => $"Satır {s.LineNumber}"));

            _logger?.LogInformation("Mal kabul onaylandı: {ReceiptNumber}, {LotCount} lot", receipt.ReceiptNumber, lotlar.Count);
            return Result<GoodsReceiptApprovalInfo>.Success(info);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Mal kabul onaylanamadı (#{Id})", receiptId);
            // GetBaseException surfaces the innermost exception, for example the database error
            // wrapped inside an update exception.
            return Result<GoodsReceiptApprovalInfo>.Failure("Mal kabul onaylanamadı: " + ex.GetBaseException().Message);
        }
    }
}
