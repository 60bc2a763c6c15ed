/*
 * Checks whether a goods receipt can be undone and, if it can, deletes the receipt together with
 * its lots, stock transactions, location movements, inspection orders and lines in one database
 * transaction. HesaplaAsync does the checking for both entry points: PreviewAsync returns its
 * result as is, and RollbackAsync runs it again inside the open transaction and stops on an error
 * or on any block. After the deletions are saved, RollbackAsync recalculates the affected purchase
 * order lines from the receipts that remain, deletes automatic "POF" orders that have no links
 * left, and refreshes order statuses and location occupancy. It then logs the undo and commits.
 * The helpers share only the DbContext they are given, so every step of one rollback works on the
 * same tracked entities and the same transaction.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Mal kabul geri alma (IGoodsReceiptRollbackService).
/// Ön izleme engelleri ve etkileri listeler; geri alma tek işlemde yapılır ve işlem günlüğüne yazılır.
/// </summary>
public class GoodsReceiptRollbackService : IGoodsReceiptRollbackService
{
    /// <summary>
    /// Each public call creates and disposes its own context from this factory, so no tracked state
    /// carries over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public GoodsReceiptRollbackService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Read-only path: computes the preview on a fresh context without a transaction. A missing or
    /// already deleted receipt comes back as a Failure carrying HesaplaAsync's message. Any
    /// exception also becomes a Failure.
    /// </summary>
    public async Task<Result<GoodsReceiptRollbackPreview>> PreviewAsync(
        int receiptId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var (preview, error) = await HesaplaAsync(context, receiptId, ct);
            return error != null
                ? Result<GoodsReceiptRollbackPreview>.Failure(error)
                : Result<GoodsReceiptRollbackPreview>.Success(preview);
        }
        catch (Exception ex)
        {
            // GetBaseException returns the innermost exception, so a database error wrapped by EF
            // Core shows its own text instead of the wrapper's.
            return Result<GoodsReceiptRollbackPreview>.Failure(
                "Geri alma ön izlemesi hesaplanamadı: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// userId is only passed to the notification-closing step, where a value of 0 or less leaves
    /// CompletedByUserId unset. On success the result is a readable summary of what was removed and
    /// released.
    /// </summary>
    public async Task<Result<string>> RollbackAsync(
        int receiptId, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // All deletions, recalculations and the audit entry run in this one transaction. If
            // anything throws before CommitAsync, the catch returns a Failure and the uncommitted
            // transaction is rolled back when it is disposed.
            await using var tx = await context.Database.BeginTransactionAsync(ct);

            // 1) Ön izleme (hesaplama aynı engel kurallarını uygular)
            var (onizleme, hata) = await HesaplaAsync(context, receiptId, ct);
            // The blocks are checked again here, on the same context and inside the transaction,
            // because data may have changed since any earlier preview was shown.
            if (hata != null)
            {
                await tx.RollbackAsync(ct);
                return Result<string>.Failure(hata);
            }
            // The null-forgiving operator relies on HesaplaAsync always returning a preview when
            // its error is null. Each block becomes a bullet with its source and text, for example
            // "Bu mal kabul geri alınamaz:\n• Rezerve stok: ..." with one "\n• " item per block.
            if (!onizleme!.GeriAlinabilir)
            {
                await tx.RollbackAsync(ct);
                var neden = string.Join("\n• ", onizleme.Bloklar.Select(b => b.Kaynak + ": " + b.Aciklama));
                return Result<string>.Failure("Bu mal kabul geri alınamaz:\n• " + neden);
            }

            // 2) Kayıt + lot kimlikleri
            var receipt = await context.GoodsReceipts
                .Include(r => r.Details)
                .FirstAsync(r => r.Id == receiptId, ct);
            var rid = receipt.Id;
            // This is the same set of lot ids the preview used: lot ids on the lines plus lots
            // whose source is this receipt. It is collected again here from the tracked receipt.
            var lotIdler = await LotIdleriniTopla(context, receipt, ct);

            // 3) Etkilenen sipariş satırları
            var etkilenenSiparisIdler = new HashSet<int>();
            var etkilenenSiparisDetayIdler = new HashSet<int>();
            // Only lines linked to an order detail count, and order details that no longer exist
            // are skipped. These id sets feed steps 12 to 14, so they are gathered now, before the
            // receipt and its lines are removed.
            foreach (var d in receipt.Details.Where(x => x.OrderDetailId.HasValue))
            {
                var orderDetailId = d.OrderDetailId!.Value;
                PurchaseOrderDetail? detay = await context.Set<PurchaseOrderDetail>().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == orderDetailId, ct);
                if (detay is not null)
                {
                    etkilenenSiparisDetayIdler.Add(detay.Id);
                    etkilenenSiparisIdler.Add(detay.PurchaseOrderId);
                }
            }
            // Başlıktaki sipariş bağı da durum hesabına girer.
            if (receipt.PurchaseOrderId is > 0) etkilenenSiparisIdler.Add(receipt.PurchaseOrderId.Value);

            // 4) Kalite tarafı: muayene emirleri + parametre/belge satırları
            var muayeneler = await context.Set<InspectionOrder>()
                .Where(i => i.GoodsReceiptId == rid)
                .ToListAsync(ct);
            // Parameter rows and document rows are removed together with their inspection orders.
            // All three are only marked as deleted here and reach the database at the save in step
            // 11.
            if (muayeneler.Count > 0)
            {
                var muayeneIdler = muayeneler.Select(m => m.Id).ToList();
                var muayeneParametreleri = await context.InspectionOrderDetails
                    .Where(d => muayeneIdler.Contains(d.InspectionOrderId))
                    .ToListAsync(ct);
                var muayeneBelgeleri = await context.InspectionOrderDocuments
                    .Where(d => muayeneIdler.Contains(d.InspectionOrderId))
                    .ToListAsync(ct);
                if (muayeneParametreleri.Count > 0) context.RemoveRange(muayeneParametreleri);
                if (muayeneBelgeleri.Count > 0) context.RemoveRange(muayeneBelgeleri);
                context.RemoveRange(muayeneler);
            }

            // 5) Raf hareketleri (lotlar silinmeden ÖNCE)
            if (lotIdler.Count > 0)
                await context.LocationMovements
                    .Where(m => lotIdler.Contains(m.InventoryLotId))
                    .ExecuteDeleteAsync(ct);

            // 6) Stok hareketi
            var stokHareketleri = await context.Set<InventoryTransaction>()
                .Where(t => t.ReferenceType == "GoodsReceipt" && t.ReferenceId == rid)
                .ToListAsync(ct);
            // The location movements above were deleted at once in the database, inside the
            // transaction, by ExecuteDeleteAsync. These stock transactions and the removals that
            // follow are tracked deletions that wait for SaveChangesAsync.
            if (stokHareketleri.Count > 0) context.RemoveRange(stokHareketleri);

            // 7) Lotlar — lokasyonları lotlar silinmeden ÖNCE topla (doluluk yeniden hesaplanacak)
            var etkilenenLokasyonlar = new HashSet<int>();
            // Locations are collected before the lots are marked for removal, because afterwards
            // nothing links a location to the deleted lots. Step 15 uses this set to reset
            // occupancy. Lots without a LocationId add nothing to it.
            if (lotIdler.Count > 0)
            {
                var lots = await context.Set<InventoryLot>()
                    .Where(l => lotIdler.Contains(l.Id))
                    .ToListAsync(ct);
                foreach (var lot in lots)
                    if (lot.LocationId.HasValue) etkilenenLokasyonlar.Add(lot.LocationId.Value);
                context.RemoveRange(lots);
            }

            // 8) Satırlar
            context.RemoveRange(receipt.Details.ToList());

            // 9) Mal kabul
            context.Remove(receipt);

            // 10) E-irsaliye damgasını çöz (yeniden aktarılabilsin)
            // İki eşleme yolu: kayıtlı bağ (GoodsReceiptId) ve UUID.
            var uuid = string.IsNullOrWhiteSpace(receipt.EDespatchUUID) ? null : receipt.EDespatchUUID!.Trim();
            // When the receipt has no UUID, uuid is null and only notes linked by GoodsReceiptId
            // match. With a UUID, a note matching either way is released. Clearing ImportedDate
            // and GoodsReceiptId on the tracked notes is saved together with the deletions in step
            // 11.
            var damgalar = await context.Set<CYRIVIA.Domain.Entities.Integration.EDeliveryNote>()
                .Where(e => e.GoodsReceiptId == rid || (uuid != null && e.UUID == uuid))
                .ToListAsync(ct);
            foreach (var despatch in damgalar)
            {
                despatch.ImportedDate = null;
                despatch.GoodsReceiptId = null;
            }

            // 10b) Bu mal kabule bağlı bildirim/kalite çağrılarını kapat
            var kapatilanCagri = await BildirimleriKapatAsync(
                context, rid, userId, receipt.ReceiptNumber, ct);

            // 11) Kaydet
            await context.SaveChangesAsync(ct);

            // 12) Sipariş satırlarının teslim miktarını kalan mal kabullerden yeniden hesapla
            await SiparisTeslimMiktariniYenidenHesaplaAsync(
                context, etkilenenSiparisDetayIdler, etkilenenSiparisIdler, ct);

            // 13) Öksüz kalan otomatik siparişleri sil
            var silinenOtomatik = await OksuzOtomatikSiparisleriSilAsync(
                context, etkilenenSiparisIdler, ct);

            // 14) Kalan siparişlerin durumu
            await SiparisDurumlariniTazeleAsync(context, etkilenenSiparisIdler, ct);

            // 15) Lokasyon doluluğu
            await LokasyonDolulugunuTazeleAsync(context, etkilenenLokasyonlar, ct);

            // 16) İşlem günlüğü
            context.Denetle("Depo", "Undo", "GoodsReceipt", rid,
                $"Mal kabul geri alındı: {onizleme.ReceiptNumber} — {onizleme.Lotlar.Count} lot, " +
                $"{onizleme.MuayeneSayisi} muayene emri, {onizleme.StokHareketiSayisi} stok hareketi silindi",
                onizleme.ReceiptNumber, "WARN");
            // The save in step 11 has to come before this one: step 12 reads the remaining receipt
            // lines from the database, so the removed lines must already be gone there. Step 13
            // then relies on the recalculated ReceivedQuantity values held on the tracked order
            // lines. This second save writes the order line and status changes, the orphan order
            // removals, the location flags and whatever Denetle added to the context.
            await context.SaveChangesAsync(ct);

            // Nothing is committed until both saves have succeeded, so an exception in any later
            // step still undoes the earlier deletions.
            await tx.CommitAsync(ct);

            // The summary is built from the preview's counts, which were taken before the
            // deletion, plus the step results. The parts are joined with " · " and end with a
            // period; a receipt R1 with two lots and nothing else gives "R1 geri alındı · 2 lot
            // silindi.".
            var parcalar = new List<string> { onizleme.ReceiptNumber + " geri alındı" };
            if (onizleme.Lotlar.Count > 0) parcalar.Add($"{onizleme.Lotlar.Count} lot silindi");
            if (onizleme.MuayeneSayisi > 0) parcalar.Add($"{onizleme.MuayeneSayisi} muayene emri silindi");
            if (kapatilanCagri > 0) parcalar.Add($"{kapatilanCagri} kalite bildirimi/çağrısı kapatıldı");
            if (silinenOtomatik.Count > 0)
                parcalar.Add("otomatik sipariş silindi: " + string.Join(", ", silinenOtomatik));
            if (damgalar.Count > 0) parcalar.Add($"{damgalar.Count} e-irsaliye yeniden aktarılabilir");
            return Result<string>.Success(string.Join(" · ", parcalar) + ".");
        }
        catch (Exception ex)
        {
            // Cancellation also ends up here as a Failure, because this catch has no separate
            // OperationCanceledException branch.
            return Result<string>.Failure("Geri alma sırasında hata: " + ex.GetBaseException().Message);
        }
    }

    // ============================================================
    // ÖN İZLEME / GERİ ALMA ÇEKİRDEĞİ
    // ============================================================
    private static async Task<(GoodsReceiptRollbackPreview? Preview, string? Error)> HesaplaAsync(
        CyriviaDbContext context, int receiptId, CancellationToken ct)
    {
        // The receipt is loaded without tracking, so the preview leaves nothing in the change
        // tracker; RollbackAsync reads it again with tracking for the deletions. Only a missing
        // receipt and one flagged IsDeleted are returned as errors. Every other obstacle is
        // collected as a RollbackBlok so the caller sees all of them at once.
        var receipt = await context.GoodsReceipts
            .AsNoTracking()
            .Include(r => r.Details)
            .FirstOrDefaultAsync(r => r.Id == receiptId, ct);

        if (receipt is null)
            return (null, "Mal kabul bulunamadı.");
        if (receipt.IsDeleted)
            return (null, "Bu mal kabul zaten silinmiş.");

        // Every check below appends to this list and none of them returns early, so one preview
        // can report several blocks.
        var bloklar = new List<RollbackBlok>();

        // — Stok sayım dondurması —
        string? freeze =
            await StockCountFreezeGuard.GetActiveMovementBlockAsync(context, receipt.WarehouseId, ct);
        // A non-null result from the guard means a stock count freeze is active on the receipt's
        // warehouse; BuildBlockMessage wraps that text into the block.
        if (freeze is not null)
            bloklar.Add(new RollbackBlok("Stok sayımı",
                StockCountFreezeGuard.BuildBlockMessage(freeze)));

        var lotIdler = await LotIdleriniTopla(context, receipt, ct);

        // — Fatura bağı —
        await FaturaBagiKontrolAsync(context, bloklar, receipt, ct);

        // — Lotlar ve bu lotlarla çalışan diğer belgeler —
        var ozet = new List<string>();
        // The lot, linked-document and foreign-transaction checks run only when the receipt has
        // lots. A receipt without lots skips all three.
        if (lotIdler.Count > 0)
        {
            // The lots are projected to plain fields, so nothing is tracked. The tuple list passed
            // to YabanciStokHareketiKontrolAsync is built from these same rows.
            var lotBilgisi = await context.Set<InventoryLot>()
                .AsNoTracking()
                .Where(l => lotIdler.Contains(l.Id))
                .Select(l => new { l.Id, l.LotNumber, l.ProductId, l.WarehouseId, l.Quantity, l.AvailableQuantity, l.ReservedQuantity })
                .ToListAsync(ct);

            // Bu mal kabulün lotlara girdiği miktar (kabul edilen, yoksa teslim alınan)
            var kayitliMiktar = receipt.Details
                .Where(d => d.InventoryLotId.HasValue)
                .GroupBy(d => d.InventoryLotId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.AcceptedQuantity > 0 ? d.AcceptedQuantity : d.ReceivedQuantity));

            // The amount each lot received from this receipt is the sum of its lines, using
            // AcceptedQuantity when it is above zero and ReceivedQuantity otherwise. For example,
            // a line with 0 accepted and 40 received plus a line with 60 accepted on the same lot
            // give 100. The summary line shows the lot number and current quantity with no
            // decimals.
            foreach (var l in lotBilgisi)
            {
                ozet.Add($"{l.LotNumber} — {l.Quantity:N0}");
                // Any reserved quantity above zero blocks the rollback, however small it is.
                if (l.ReservedQuantity > 0)
                    bloklar.Add(new RollbackBlok("Rezerve stok",
                        $"{l.LotNumber} lotunda {l.ReservedQuantity:N3} rezerve miktar var (sevk hazırlığı yapılmış)."));
                // The lot is blocked when its current Quantity differs from the amount entered by
                // more than 0.0001; 100 entered and 99.5 now differ by 0.5, so the lot is blocked.
                // Lots found only through their source fields have no entry in kayitliMiktar and
                // skip this comparison.
                if (kayitliMiktar.TryGetValue(l.Id, out var girilen) && Math.Abs(girilen - l.Quantity) > 0.0001m)
                    bloklar.Add(new RollbackBlok("Lot miktarı değişmiş",
                        $"{l.LotNumber} lotu {girilen:N3} girmişti, şu an {l.Quantity:N3} — " +
                        "bu lota mal kabul dışında bir işlem uygulanmış; önce o işlemi geri alın."));
            }

            await BagKontrolAsync(context, bloklar, lotIdler, receiptId, ct);

            // — Bu lotlara mal kabul dışında yazılmış stok hareketleri —
            await YabanciStokHareketiKontrolAsync(
                context, bloklar, receiptId, lotBilgisi.Select(l => (l.LotNumber, l.ProductId, l.WarehouseId)).ToList(), ct);
        }

        // — Kalite tarafı: muayene emirleri + sertifika zinciri —
        int muayeneIdSayisi;
        {
            // The number of inspection orders is stored before the certificate check, so the
            // preview total is set even if that check fails. A certificate linked to any of these
            // orders blocks the rollback. An exception while counting becomes a block, while
            // cancellation is rethrown.
            var muayeneIdler = await context.Set<InspectionOrder>()
                .Where(i => i.GoodsReceiptId == receiptId)
                .Select(i => i.Id)
                .ToListAsync(ct);
            muayeneIdSayisi = muayeneIdler.Count;
            if (muayeneIdler.Count > 0)
            {
                try
                {
                    var sertifikaSayisi = await context.Set<Certificate>()
                        .CountAsync(c => c.InspectionOrderId != null
                                         && muayeneIdler.Contains(c.InspectionOrderId.Value), ct);
                    if (sertifikaSayisi > 0)
                        bloklar.Add(new RollbackBlok("Kalite sertifikası",
                            $"{sertifikaSayisi} sertifika bu belgenin muayene emirlerine bağlı — önce sertifikayı kaldırın."));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    bloklar.Add(new RollbackBlok("Kalite sertifikası", "kontrol edilemedi (" + ex.GetBaseException().Message + ") — güvenlik gereği geri alma durduruldu."));
                }
            }
        }

        // — Toplamlar —
        int stokHareketiSayisi = await context.Set<InventoryTransaction>()
            .CountAsync(t => t.ReferenceType == "GoodsReceipt" && t.ReferenceId == receiptId, ct);
        // These totals are counts only. They are shown in the preview, and RollbackAsync reuses
        // the stock transaction and inspection counts in its audit text and summary.
        int muayeneSayisi = muayeneIdSayisi;
        // Without lots the count is zero and no query is run.
        int rafHareketiSayisi = lotIdler.Count > 0
            ? await context.LocationMovements.AsNoTracking().CountAsync(m => lotIdler.Contains(m.InventoryLotId), ct)
            : 0;

        // — Siparişlere etki + otomatik sipariş tespiti —
        var siparisEtkileri = new List<string>();
        var etkilenenSiparisIdler = new HashSet<int>();
        // For each linked order line, the receipt line's AcceptedQuantity is converted from the
        // receipt line's unit to the order line's unit and reported. Order lines that no longer
        // exist are skipped without a message. The ids collected here drive the orphan search
        // below.
        foreach (var d in receipt.Details.Where(x => x.OrderDetailId.HasValue))
        {
            var orderDetailId = d.OrderDetailId!.Value;
            var detay = await context.Set<PurchaseOrderDetail>()
                .AsNoTracking()
                .Include(x => x.PurchaseOrder)
                .FirstOrDefaultAsync(x => x.Id == orderDetailId, ct);
            if (detay is null) continue;

            etkilenenSiparisIdler.Add(detay.PurchaseOrderId);

            // Mal kabuldeki miktar sipariş birimine çevrilir.
            var siparisBirimindeMiktar = await OrderQuantityMath.SiparisBirimineCevirAsync(
                context, d.ProductId, d.AcceptedQuantity, d.UnitId, detay.UnitId, ct);

            // Uses the order number when the navigation was loaded; otherwise it shows "#"
            // followed by the order id, for example "#42".
            siparisEtkileri.Add(
                $"{detay.PurchaseOrder?.OrderNumber ?? $"#{detay.PurchaseOrderId}"} — " +
                $"{siparisBirimindeMiktar:N0} teslim düşecek (miktar hayatta kalan mal kabullerden yeniden hesaplanır)");
        }

        // Passing this receipt's id as haricReceiptId leaves it out of the orphan tests, so the
        // preview lists the automatic orders the rollback would delete. RollbackAsync runs the
        // same search with 0 after the receipt is gone.
        var silinecekOtomatik = await OksuzOtomatikSiparisleriBulAsync(
            context, etkilenenSiparisIdler, haricReceiptId: receiptId, ct);

        // — Serbest bırakılacak e-irsaliyeler (bilgi amaçlı) —
        var uuidBilgi = string.IsNullOrWhiteSpace(receipt.EDespatchUUID) ? null : receipt.EDespatchUUID!.Trim();
        // The notes are matched the same way as in step 10 of RollbackAsync. Blank note numbers
        // are dropped when the preview is built below.
        var serbestIrsaliyeler = await context.Set<CYRIVIA.Domain.Entities.Integration.EDeliveryNote>()
            .AsNoTracking()
            .Where(e => e.GoodsReceiptId == receiptId || (uuidBilgi != null && e.UUID == uuidBilgi))
            .Select(e => e.NoteNumber)
            .ToListAsync(ct);

        return (new GoodsReceiptRollbackPreview
        {
            ReceiptId = receipt.Id,
            ReceiptNumber = receipt.ReceiptNumber,
            Status = receipt.Status,
            DespatchNumber = receipt.DespatchNumber,
            Lotlar = ozet,
            StokHareketiSayisi = stokHareketiSayisi,
            MuayeneSayisi = muayeneSayisi,
            RafHareketiSayisi = rafHareketiSayisi,
            SiparisEtkileri = siparisEtkileri,
            SilinecekOtomatikSiparisler = silinecekOtomatik.Select(p => p.OrderNumber).ToList(),
            SerbestKalacakIrsaliyeler = serbestIrsaliyeler.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).ToList(),
            Bloklar = bloklar
        }, null);
    }

    // ============================================================
    // YARDIMCI PARÇALAR
    // ============================================================

    /// <summary>
    /// Mal kabulün lot id'lerini topla: detaylardaki InventoryLotId'ler ve
    /// kaynağı bu mal kabul olarak yazılmış lotlar.
    /// </summary>
    private static async Task<List<int>> LotIdleriniTopla(
        CyriviaDbContext context, GoodsReceipt receipt, CancellationToken ct)
    {
        var rid = receipt.Id;

        // A HashSet, so a lot referenced by several lines, or by both a line and its own source
        // fields, appears only once.
        var idler = new HashSet<int>(receipt.Details
            .Where(d => d.InventoryLotId.HasValue)
            .Select(d => d.InventoryLotId!.Value));

        // This also picks up lots whose source is this receipt even when no line points to them.
        var sourceIdler = await context.Set<InventoryLot>()
            .AsNoTracking()
            .Where(l => l.SourceType == "GoodsReceipt" && l.SourceReferenceId == rid)
            .Select(l => l.Id)
            .ToListAsync(ct);
        foreach (var id in sourceIdler) idler.Add(id);

        return idler.ToList();
    }

    // Fatura bağları (başlık ve kalem)
    private static async Task FaturaBagiKontrolAsync(
        CyriviaDbContext context, List<RollbackBlok> bloklar, GoodsReceipt receipt, CancellationToken ct)
    {
        var rid = receipt.Id;
        var detayIdler = receipt.Details.Select(d => d.Id).ToList();
        try
        {
            // Header link: invoices on this receipt that are not deleted and not in Iptal status
            // block the rollback, and all their numbers are listed.
            var faturalar = await context.Set<CYRIVIA.Domain.Entities.Purchasing.PurchaseInvoice>()
                .AsNoTracking()
                .Where(pi => pi.GoodsReceiptId == rid && !pi.IsDeleted
                          && pi.Status != PurchaseInvoiceStatus.Iptal)
                .Select(pi => pi.InvoiceNumber)
                .ToListAsync(ct);
            if (faturalar.Count > 0)
                bloklar.Add(new RollbackBlok("Alış faturası",
                    "Bu mal kabule fatura bağlı (" + string.Join(", ", faturalar) + ") — önce faturayı iptal edin/bağını kaldırın."));

            // Line link: every invoice line pointing at one of this receipt's lines blocks, with
            // no deleted or status filter. Invoice numbers are listed without duplicates.
            if (detayIdler.Count > 0)
            {
                var faturali = await context.Set<CYRIVIA.Domain.Entities.Purchasing.PurchaseInvoiceDetail>()
                    .AsNoTracking()
                    .Where(d => d.ReceiptDetailId != null && detayIdler.Contains(d.ReceiptDetailId.Value))
                    .Select(d => d.Invoice.InvoiceNumber)
                    .Distinct()
                    .ToListAsync(ct);
                if (faturali.Count > 0)
                    bloklar.Add(new RollbackBlok("Alış faturası kalemi",
                        "Fatura kalemleri bu mal kabulün satırlarına bağlı (" + string.Join(", ", faturali) + ") — veritabanı bu satırların silinmesine izin vermez."));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The invoice checks share one try block, so if either query throws, a single block
            // takes the place of both results; cancellation is still rethrown.
            bloklar.Add(new RollbackBlok("Alış faturası", "kontrol edilemedi (" + ex.GetBaseException().Message + ") — güvenlik gereği geri alma durduruldu."));
        }
    }

    /// <summary>
    /// Aynı lotlara (lot no + ürün + depo) bu mal kabul dışında yazılmış stok hareketlerini engel olarak ekler.
    /// </summary>
    private static async Task YabanciStokHareketiKontrolAsync(
        CyriviaDbContext context, List<RollbackBlok> bloklar, int receiptId,
        List<(string LotNumber, int ProductId, int WarehouseId)> lotlar, CancellationToken ct)
    {
        // An empty list returns before any query runs.
        if (lotlar.Count == 0) return;
        try
        {
            var lotNolar = lotlar.Select(l => l.LotNumber).Distinct().ToList();
            var urunIdler = lotlar.Select(l => l.ProductId).Distinct().ToList();

            // Lot numbers and product ids are filtered separately, which can also fetch pairs that
            // are not real lots. For example, lots (A, 1, W1) and (B, 2, W1) also return rows for
            // (A, 2) and (B, 1). The in-memory tuple match below drops those rows.
            var diger = await context.Set<InventoryTransaction>()
                .AsNoTracking()
                .Where(t => lotNolar.Contains(t.LotNumber) && urunIdler.Contains(t.ProductId))
                .Select(t => new { t.LotNumber, t.ProductId, t.WarehouseId, t.ReferenceType, t.ReferenceId })
                .ToListAsync(ct);

            // Aynı lot no farklı depoda olabilir — tam anahtarla eşleştir; bu mal kabulün kendi hareketleri hariç.
            var kume = lotlar.ToHashSet();
            // The full tuple match also drops rows from another warehouse. This receipt's own
            // transactions are then excluded by reference type together with reference id.
            var digerKesisim = diger.Where(t => kume.Contains((t.LotNumber, t.ProductId, t.WarehouseId)))
                                    .Where(t => t.ReferenceType != "GoodsReceipt" || t.ReferenceId != receiptId)
                                    .ToList();
            if (digerKesisim.Count > 0)
            {
                // At most five distinct reference types are named, and a null type shows as
                // "(kaynaksız)". The count in the message still covers every matching row.
                var belgeler = digerKesisim.Select(t => t.ReferenceType ?? "(kaynaksız)").Distinct().Take(5);
                bloklar.Add(new RollbackBlok("Sonraki stok hareketi",
                    $"Bu lotlara mal kabul dışında {digerKesisim.Count} stok hareketi yazılmış " +
                    $"({string.Join(", ", belgeler)}) — önce o belgeleri geri alın."));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            bloklar.Add(new RollbackBlok("Sonraki stok hareketi", "kontrol edilemedi (" + ex.GetBaseException().Message + ") — güvenlik gereği geri alma durduruldu."));
        }
    }

    /// <summary>
    /// Bu mal kabulün lotlarına bağlı diğer belgeleri sırayla sayar; bağlı kayıt varsa
    /// veya kontrol başarısız olursa engel ekler.
    /// </summary>
    private static async Task BagKontrolAsync(
        CyriviaDbContext context, List<RollbackBlok> bloklar, List<int> lotIdler, int receiptId, CancellationToken ct)
    {
        var rid = receiptId;

        // Runs one count; a positive result or any exception adds a block, and cancellation is
        // rethrown. The counts are awaited one after another because one DbContext does not allow
        // concurrent queries.
        async Task SayyaEkle(string kaynak, Func<Task<int>> sayac)
        {
            try
            {
                var sayi = await sayac();
                if (sayi > 0)
                    bloklar.Add(new RollbackBlok(kaynak, $"{sayi} kayıt bu lotlara bağlı — önce o belgeyi geri alın."));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                bloklar.Add(new RollbackBlok(kaynak, "kontrol edilemedi (" + ex.GetBaseException().Message + ") — güvenlik gereği geri alma durduruldu."));
            }
        }

        // InventoryLotId taşıyan her yeni belge türü buraya eklenmeli.
        await SayyaEkle("Sevk irsaliyesi", () => context.Set<CYRIVIA.Domain.Entities.Sales.DeliveryNoteDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Satış faturası", () => context.Set<CYRIVIA.Domain.Entities.Sales.SalesInvoiceDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Satış iadesi", () => context.Set<CYRIVIA.Domain.Entities.Sales.SalesReturnDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("İade mal kabulü", () => context.Set<CYRIVIA.Domain.Entities.Sales.ReturnReceiptDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Sevk listesi", () => context.Set<CYRIVIA.Domain.Entities.Sales.DispatchListItem>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Depo transferi", () => context.Set<CYRIVIA.Domain.Entities.Warehouse.StockTransferDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Stok sayımı", () => context.Set<CYRIVIA.Domain.Entities.Warehouse.StockCountDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Üretim partisi", () => context.Set<CYRIVIA.Domain.Entities.Production.ProductionBatch>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Üretim devri", () => context.Set<CYRIVIA.Domain.Entities.Warehouse.ProductionWarehouseHandoff>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Uygunsuzluk kaydı", () => context.Set<CYRIVIA.Domain.Entities.Quality.NonConformance>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));
        await SayyaEkle("Kalite muayenesi (lot bağlı)", () => context.Set<CYRIVIA.Domain.Entities.Quality.QualityInspection>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value), ct));

        // Lines of other receipts that share these lots block only when the line and its receipt
        // are both not deleted and the receipt's status is not "CANCELLED". This receipt's own
        // lines are excluded by ReceiptId.
        await SayyaEkle("Başka mal kabul", () => context.Set<CYRIVIA.Domain.Entities.Purchasing.GoodsReceiptDetail>()
            .CountAsync(x => x.InventoryLotId != null && lotIdler.Contains(x.InventoryLotId!.Value)
                             && x.ReceiptId != rid && !x.IsDeleted && !x.GoodsReceipt.IsDeleted
                             && x.GoodsReceipt.Status != "CANCELLED", ct));
    }

    /// <summary>
    /// Etkilenen siparişlerden "POF" numaralı (otomatik) olanlardan öksüz kalacakları bulur:
    /// başka mal kabulü, başka mal kabul satırı, fatura kalemi, talep bağı ve faturası olmayanlar.
    /// <c>haricReceiptId</c> 0 ise önce satırlarda teslim kalmamış olması da aranır;
    /// &gt;0 ise o mal kabul sayılmaz.
    /// </summary>
    private static async Task<List<CYRIVIA.Domain.Entities.Purchasing.PurchaseOrder>> OksuzOtomatikSiparisleriBulAsync(
        CyriviaDbContext context, HashSet<int> siparisIdler, int haricReceiptId, CancellationToken ct)
    {
        if (siparisIdler.Count == 0) return new List<CYRIVIA.Domain.Entities.Purchasing.PurchaseOrder>();

        var idler = siparisIdler.ToList();
        var rid = haricReceiptId;

        // Candidates are loaded with tracking because the delete path removes these same instances
        // along with their lines.
        var adaylar = await context.PurchaseOrders
            .Include(p => p.Details)
            .Where(p => idler.Contains(p.Id) && !p.IsDeleted && p.OrderNumber.StartsWith("POF"))
            .ToListAsync(ct);

        var orphan = new List<CYRIVIA.Domain.Entities.Purchasing.PurchaseOrder>();
        foreach (var po in adaylar)
        {
            var poId = po.Id;
            var detayIdler = po.Details.Select(d => d.Id).ToList();

            // With haricReceiptId 0, an order that still shows a received quantity on any line is
            // kept. In the rollback path those quantities are the ones step 12 just recalculated:
            // a tracking query returns the entities already in memory and does not overwrite their
            // values.
            if (rid == 0)
            {
                if (po.Details.Any(d => d.ReceivedQuantity > 0)) continue;
            }

            // Başka mal kabul var mı?
            bool baskaMalKabulVar = await context.GoodsReceipts
                .AnyAsync(g => g.PurchaseOrderId == poId && g.Id != rid, ct);
            if (baskaMalKabulVar) continue;

            // Each line-level test keeps the order when it finds a link: a line of another
            // receipt, a purchase invoice line, or a requisition line converted into one of these
            // order lines. An order with no lines skips these tests and goes straight to the
            // header invoice test.
            if (detayIdler.Count > 0)
            {
                if (await context.Set<CYRIVIA.Domain.Entities.Purchasing.GoodsReceiptDetail>()
                        .AnyAsync(d => d.OrderDetailId != null && detayIdler.Contains(d.OrderDetailId.Value)
                                       && d.ReceiptId != rid, ct))
                    continue;
                if (await context.PurchaseInvoiceDetails
                        .AnyAsync(d => d.OrderDetailId != null && detayIdler.Contains(d.OrderDetailId.Value), ct))
                    continue;
                if (await context.PurchaseRequisitionDetails
                        .AnyAsync(d => d.ConvertedToOrderDetailId != null
                                       && detayIdler.Contains(d.ConvertedToOrderDetailId.Value), ct))
                    continue;
            }

            bool faturali = await context.PurchaseInvoices
                .AnyAsync(i => i.PurchaseOrderId == poId, ct);
            // An order is returned only when it has passed every earlier test and has no invoice
            // on its header.
            if (!faturali)
                orphan.Add(po);
        }
        return orphan;
    }

    /// <summary>
    /// Marks each orphan's lines and header for removal, to be saved by the caller's second
    /// SaveChangesAsync. It also removes the order's id from the caller's set, so step 14 does not
    /// refresh the status of an order being deleted.
    /// </summary>
    private static async Task<List<string>> OksuzOtomatikSiparisleriSilAsync(
        CyriviaDbContext context, HashSet<int> siparisIdler, CancellationToken ct)
    {
        // Mal kabul bu noktada silinmiş olduğundan hariç tutulacak kayıt yok (0).
        var orphan = await OksuzOtomatikSiparisleriBulAsync(context, siparisIdler, haricReceiptId: 0, ct);
        var isimler = new List<string>();

        foreach (var po in orphan)
        {
            isimler.Add(po.OrderNumber);
            context.RemoveRange(po.Details);
            context.Remove(po);
            siparisIdler.Remove(po.Id);
        }
        return isimler;
    }

    /// <summary>
    /// Etkilenen sipariş satırlarının teslim miktarını, silinmemiş ve iptal edilmemiş
    /// mal kabullerin lotlu satırlarından sipariş birimine çevirerek yeniden hesaplar;
    /// sonuç 0 ile sipariş miktarı arasında sınırlanır.
    /// </summary>
    internal static async Task SiparisTeslimMiktariniYenidenHesaplaAsync(
        CyriviaDbContext context,
        HashSet<int> siparisDetayIdler,
        HashSet<int> canliSiparisIdler,
        CancellationToken ct)
    {
        // Both sets must be non-empty. An empty order set returns early even when there are order
        // line ids.
        if (siparisDetayIdler.Count == 0 || canliSiparisIdler.Count == 0) return;

        var detayIdler = siparisDetayIdler.ToList();
        var poIdler = canliSiparisIdler.ToList();

        // The lines are loaded with tracking so that the caller saves the new ReceivedQuantity.
        // Lines whose order is not in the order set are ignored.
        var etkilenenDetaylar = await context.Set<PurchaseOrderDetail>()
            .Where(d => detayIdler.Contains(d.Id) && poIdler.Contains(d.PurchaseOrderId))
            .ToListAsync(ct);
        if (etkilenenDetaylar.Count == 0) return;

        // Only receipt lines that still have a lot and are not deleted, on a receipt that is
        // neither deleted nor "CANCELLED", contribute, each with its AcceptedQuantity.
        var hayatdakiKayitlar = await context.Set<CYRIVIA.Domain.Entities.Purchasing.GoodsReceiptDetail>()
            .AsNoTracking()
            .Where(d => d.OrderDetailId != null && detayIdler.Contains(d.OrderDetailId.Value)
                     && d.InventoryLotId != null
                     && !d.IsDeleted && !d.GoodsReceipt.IsDeleted && d.GoodsReceipt.Status != "CANCELLED")
            .Select(d => new { OrderDetailId = d.OrderDetailId!.Value, d.ProductId, d.AcceptedQuantity, d.UnitId })
            .ToListAsync(ct);

        foreach (var detay in etkilenenDetaylar)
        {
            var hedefDetayId = detay.Id;
            // Kalan mal kabullerin katkısı sipariş birimine çevrilip toplanır.
            decimal toplam = 0;
            // Each contribution is converted from the receipt line's unit to the order line's unit
            // before it is added. An order line with no remaining receipt lines ends up at 0.
            foreach (var h in hayatdakiKayitlar.Where(x => x.OrderDetailId == hedefDetayId))
                toplam += await OrderQuantityMath.SiparisBirimineCevirAsync(
                    context, h.ProductId, h.AcceptedQuantity, h.UnitId, detay.UnitId, ct);

            // The total is clamped to the range 0 to OrderedQuantity: with 10 ordered and 12 from
            // the remaining receipts, 10 is stored, and a negative total stores 0.
            detay.ReceivedQuantity = Math.Min(detay.OrderedQuantity, Math.Max(0, toplam));
        }
    }

    /// <summary>
    /// Geri alınan mal kabule bağlı bildirim/kalite çağrılarını tamamlandı olarak işaretler,
    /// metnine not düşer ve alıcıların okunmamış bildirimlerini okundu yapar.
    /// </summary>
    private static async Task<int> BildirimleriKapatAsync(
        CyriviaDbContext context, int receiptId, int userId, string receiptNumber, CancellationToken ct)
    {
        var rid = receiptId;
        // Logs match when RelatedEntityId equals the receipt id and RelatedEntityType is either of
        // these two values.
        string[] turler = { "GoodsReceipt", "QualityCall" };
        try
        {
            var loglar = await context.NotificationLogs
                .Where(l => l.RelatedEntityId == rid
                         && l.RelatedEntityType != null
                         && turler.Contains(l.RelatedEntityType))
                .ToListAsync(ct);
            if (loglar.Count == 0) return 0;

            var simdi = DateTime.UtcNow;
            foreach (var log in loglar)
            {
                // The completion fields are filled only when both are empty, so an earlier
                // completion is kept. A userId of 0 or less leaves the user unset but still stamps
                // the date. The rollback note is appended to every matched log, whether it was
                // already completed or not.
                if (!log.CompletedByUserId.HasValue && !log.CompletedDate.HasValue)
                {
                    if (userId > 0) log.CompletedByUserId = userId;
                    log.CompletedDate = simdi;
                }
                log.Body += "\n[GERİ ALINDI] " + receiptNumber + " mal kabulü geri alındı; bu çağrı düştü.";
            }

            var logIdler = loglar.Select(l => l.Id).ToList();
            // Only unread recipient rows are changed, and all of them get the same UTC time as the
            // logs.
            var alicilar = await context.UserNotifications
                .Where(un => logIdler.Contains(un.NotificationLogId) && !un.IsRead)
                .ToListAsync(ct);
            foreach (var a in alicilar)
            {
                a.IsRead = true;
                a.ReadAt = simdi;
            }
            // The returned count includes logs that were already completed before this call.
            return loglar.Count;
        }
        catch (OperationCanceledException) { throw; }
        catch { return 0; }
    }

    /// <summary>Etkilenen siparişlerin durumunu satırlardaki teslim miktarlarına göre tazele.</summary>
    internal static async Task SiparisDurumlariniTazeleAsync(
        CyriviaDbContext context, HashSet<int> siparisIdler, CancellationToken ct)
    {
        // Only orders that are not deleted and are in CONFIRMED, PARTIAL or FaturaBekliyor are
        // recalculated; orders in any other status keep it.
        if (siparisIdler.Count == 0) return;
        var idler = siparisIdler.ToList();
        var siparisler = await context.PurchaseOrders
            .Include(p => p.Details)
            .Where(p => idler.Contains(p.Id) && !p.IsDeleted
                        && (p.Status == CYRIVIA.Domain.Enums.OrderStatus.CONFIRMED
                            || p.Status == CYRIVIA.Domain.Enums.OrderStatus.PARTIAL
                            || p.Status == CYRIVIA.Domain.Enums.OrderStatus.FaturaBekliyor))
            .ToListAsync(ct);

        foreach (var po in siparisler)
        {
            // Deleted lines are ignored, and an order with no remaining lines keeps its current
            // status.
            var satirlar = po.Details.Where(d => !d.IsDeleted).ToList();
            if (satirlar.Count == 0) continue;
            bool hicbirSeyKabulEdilmemis = satirlar.All(d => d.ReceivedQuantity <= 0);
            // A line counts as fully delivered when it is within 0.0001 of the ordered amount.
            // Example: lines ordered 10 and 5 with 10 and 0 received are neither all nor none, so
            // a normal order becomes PARTIAL while a POF order becomes FaturaBekliyor; lines that
            // have all received zero give CONFIRMED.
            bool tumu = satirlar.All(d => d.ReceivedQuantity >= d.OrderedQuantity - 0.0001m);
            // Otomatik siparişte (POF*) kısmi teslim de fatura beklemeye alınır.
            bool otomatikSiparis = po.OrderNumber != null
                && po.OrderNumber.StartsWith("POF", StringComparison.Ordinal);
            po.Status = tumu || (otomatikSiparis && !hicbirSeyKabulEdilmemis)
                            ? CYRIVIA.Domain.Enums.OrderStatus.FaturaBekliyor
                            : (hicbirSeyKabulEdilmemis
                                   ? CYRIVIA.Domain.Enums.OrderStatus.CONFIRMED
                                   : CYRIVIA.Domain.Enums.OrderStatus.PARTIAL);
        }
    }

    /// <summary>
    /// Lokasyonların doluluk bayrağını, içinde aktif ve miktarı olan lot bulunup bulunmadığına göre yeniden yazar.
    /// </summary>
    private static async Task LokasyonDolulugunuTazeleAsync(
        CyriviaDbContext context, HashSet<int> lokasyonIdler, CancellationToken ct)
    {
        if (lokasyonIdler.Count == 0) return;
        var idler = lokasyonIdler.ToList();

        // A location counts as occupied when at least one active lot with a positive quantity
        // still points to it. This runs after the first save, so the lot removals from step 11
        // have already been sent within the transaction when this query reads the lots.
        var kullanilanLokasyonlar = (await context.Set<InventoryLot>()
            .AsNoTracking()
            .Where(l => l.LocationId != null && idler.Contains(l.LocationId.Value) && l.IsActive && l.Quantity > 0)
            .Select(l => l.LocationId!.Value)
            .Distinct()
            .ToListAsync(ct)).ToHashSet();

        var lokasyonlar = await context.Set<CYRIVIA.Domain.Entities.MDM.WarehouseLocation>()
            .Where(l => idler.Contains(l.Id))
            .ToListAsync(ct);
        // Every loaded location has its flag rewritten to true or false. Ids with no location row
        // are skipped.
        foreach (var lokasyon in lokasyonlar)
            lokasyon.IsOccupied = kullanilanLokasyonlar.Contains(lokasyon.Id);
    }
}
