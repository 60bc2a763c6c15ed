/*
 * Builds a read-only preview that reconciles a return invoice's lines against warehouse return
 * receipts. Receipts are gathered in three ways: by despatch number, through the original sales
 * invoice numbers, and by explicit id. Each lookup skips deleted and CANCELLED receipts, and the
 * results are merged without duplicates. Invoice quantities and receipt quantities are then summed
 * per product, and those per-product lines drive a status and a summary text. With no receipts,
 * candidate returns for the customer are attached; any exception is logged and reported as the
 * no-receipt status instead of being thrown.
 */
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// İade alındı makbuzu sorgu ve fatura-mal kabul mutabakatı.
/// </summary>
public partial class ReturnReceiptService : IReturnReceiptService
{
    /// <summary>
    /// Fills one ReturnReceiptMatchPreview from a single fresh context; invoiceLines supply the
    /// product-linked quantities compared against the receipts found.
    /// </summary>
    public async Task<ReturnReceiptMatchPreview> FaturaVeMakbuzUzlastirAsync(
        IEnumerable<string> despatchNumbers, IEnumerable<string> originalInvoiceNumbers,
        IEnumerable<int>? explicitReceiptIds,
        int customerId, DateTime invoiceDate, List<ProductMatchResult> invoiceLines,
        CancellationToken ct = default)
    {
        var sonuc = new ReturnReceiptMatchPreview();
        // Null inputs become empty, blanks are dropped, values are trimmed and deduplicated
        // ignoring case, so " A1" and "a1" give one lookup value.
        var noSnapshot = (despatchNumbers ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var origSnapshot = (originalInvoiceNumbers ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Ids of zero or below are discarded before querying.
        var idSnapshot = (explicitReceiptIds ?? Enumerable.Empty<int>()).Distinct().Where(i => i > 0).ToList();
        // Only the calendar date is passed on to the candidate lookup.
        var invDate = invoiceDate.Date;
        try
        {
            // The context lives only for this call, and all queries are no-tracking because
            // nothing is saved.
            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            var makbuzlar = new List<ReturnReceipt>();
            if (noSnapshot.Count > 0)
            {
                var lst = await db.Set<ReturnReceipt>()
                    .AsNoTracking()
                    .Include(r => r.Details)
                    .Where(r => !r.IsDeleted && r.Status != "CANCELLED" &&
                                r.DespatchNumber != null && noSnapshot.Contains(r.DespatchNumber))
                    .ToListAsync(ct);
                makbuzlar.AddRange(lst);
            }
            if (origSnapshot.Count > 0)
            {
                // Receipts reference the original invoice by id, so the given invoice numbers are
                // resolved to ids first; unknown numbers simply yield no ids.
                var origIdSnapshot = await db.Set<SalesInvoice>().AsNoTracking()
                    .Where(i => !i.IsDeleted && origSnapshot.Contains(i.InvoiceNumber))
                    .Select(i => i.Id).ToListAsync(ct);
                if (origIdSnapshot.Count > 0)
                {
                    var dolaylar = await db.Set<ReturnReceipt>().AsNoTracking()
                        .Include(r => r.Details)
                        .Where(r => !r.IsDeleted && r.Status != "CANCELLED" &&
                                    r.OriginalSalesInvoiceId != null &&
                                    origIdSnapshot.Contains(r.OriginalSalesInvoiceId.Value))
                        .ToListAsync(ct);
                    // A receipt found by despatch number may also link to an original invoice, so
                    // Id is checked before adding to avoid counting its details twice.
                    foreach (var b in dolaylar)
                        if (!makbuzlar.Any(a => a.Id == b.Id))
                            makbuzlar.Add(b);
                }
            }
            if (idSnapshot.Count > 0)
            {
                var idNos = await db.Set<ReturnReceipt>()
                    .AsNoTracking()
                    .Include(r => r.Details)
                    .Where(r => !r.IsDeleted && r.Status != "CANCELLED" &&
                                idSnapshot.Contains(r.Id))
                    .ToListAsync(ct);
                // Same Id check as above, so explicit ids never duplicate receipts already found.
                foreach (var b in idNos)
                    if (!makbuzlar.Any(a => a.Id == b.Id))
                        makbuzlar.Add(b);
            }
            // Receiver names are looked up in one batch; a receiver with no name is shown as "—".
            var adlar = await KullaniciAdlariAsync(db, makbuzlar.Select(b => b.ReceivedBy), ct);
            // Ordering by receipt date, then Id, gives a stable display order when dates are
            // equal.
            foreach (var b in makbuzlar.OrderBy(x => x.ReceiptDate).ThenBy(x => x.Id))
                sonuc.Receipts.Add(new ReturnReceiptMatchDocument
                {
                    Id = b.Id, ReceiptNumber = b.ReceiptNumber, DespatchNumber = b.DespatchNumber,
                    ReceiptDate = b.ReceiptDate,
                    ReceivedByName = adlar.GetValueOrDefault(b.ReceivedBy, "—"), Status = b.Status
                });
            sonuc.ReceiptIds = sonuc.Receipts.Select(r => r.Id).ToList();
            sonuc.ReceiptInfoText = string.Join("  |  ", sonuc.Receipts.Select(r => r.DisplayText));
            // True as soon as any receipt has StokOlustu false; it later changes the exact-match
            // summary.
            sonuc.HasPendingReceipt = sonuc.Receipts.Any(r => !r.StokOlustu);

            // Fatura kalemleri — ürüne bağlı olanlar
            var faturaMiktar = new Dictionary<int, decimal>();
            foreach (var l in invoiceLines ?? new List<ProductMatchResult>())
            {
                // Lines without a matched positive product id are ignored; a line with no
                // SourceLine adds 0, and repeated products are summed.
                if (l.MatchedProductId is not { } pid || pid <= 0) continue;
                faturaMiktar[pid] = faturaMiktar.GetValueOrDefault(pid) + (l.SourceLine?.Quantity ?? 0m);
            }

            // Mal kabul kalemleri — kabul edilen miktar yoksa teslim alınan miktar sayılır
            var kabul = new Dictionary<int, decimal>();
            var makbuzToplam = new Dictionary<int, decimal>();
            foreach (var d in makbuzlar.SelectMany(b => b.Details))
            {
                // Accepted quantity wins when positive, otherwise received counts: accepted 0 with
                // received 5 gives 5; accepted 3 with received 5 gives 3. The received total is
                // always kept separately.
                var q = d.AcceptedQuantity > 0 ? d.AcceptedQuantity : d.ReceivedQuantity;
                kabul[d.ProductId] = kabul.GetValueOrDefault(d.ProductId) + q;
                makbuzToplam[d.ProductId] = makbuzToplam.GetValueOrDefault(d.ProductId) + d.ReceivedQuantity;
            }

            // Products from either side are included, so a product only on a receipt still gets a
            // line with invoice quantity 0.
            var productIds = faturaMiktar.Keys.Union(kabul.Keys).Distinct().ToList();
            var urunAdlari = await GetProductLabelsAsync(productIds, db, ct);
            foreach (var pid in productIds)
            {
                var fat = faturaMiktar.GetValueOrDefault(pid);
                var kab = kabul.GetValueOrDefault(pid);
                // MissingInReceipt means invoiced but with no receipt detail at all; a detail
                // whose counted quantity is 0 still counts as present.
                sonuc.Lines.Add(new ReturnReceiptMatchLine
                {
                    ProductId = pid,
                    ProductName = urunAdlari.GetValueOrDefault(pid, $"#{pid}"),
                    InvoiceQuantity = fat,
                    AcceptedQuantity = kab,
                    ReceivedQuantity = makbuzToplam.GetValueOrDefault(pid),
                    MissingInReceipt = fat > 0 && !kabul.ContainsKey(pid)
                });
            }
            // Lines with a difference come first, then lines are ordered by product name.
            sonuc.Lines = sonuc.Lines.OrderByDescending(l => l.HasDifference).ThenBy(l => l.ProductName).ToList();

            // Without receipts, the stock is expected to come from the invoice, and possible
            // returns for the customer and date are offered instead.
            if (makbuzlar.Count == 0)
            {
                sonuc.Status = "MalKabulYok";
                sonuc.StatusText = "Mal Kabul Yok";
                sonuc.Summary = "Bu iade için depo mal kabulü yapılmamış — stok faturadan (karantina-bekler) girecek.";
                sonuc.Candidates = await GetPotentialReturnsAsync(customerId, invDate, db, ct);
            }
            else
            {
                var missing = sonuc.Lines.Any(l => l.MissingInReceipt);
                var eksik = sonuc.Lines.Any(l => l.Difference < 0);
                var fazla = sonuc.Lines.Any(l => l.Difference > 0);
                // Only one status is chosen, in this priority: a missing product beats a shortage,
                // which beats an excess.
                if (missing) { sonuc.Status = "Kismi"; sonuc.StatusText = "Kısmi eşleşme"; }
                else if (eksik) { sonuc.Status = "Eksik"; sonuc.StatusText = "Eksik"; }
                else if (fazla) { sonuc.Status = "Fazla"; sonuc.StatusText = "Fazla"; }
                else
                {
                    sonuc.Status = "Tam"; sonuc.StatusText = "Tam ✓";
                    sonuc.Summary = sonuc.HasPendingReceipt
                        ? "Miktarlar birebir uyuşuyor ancak mal kabul belgesi HENÜZ ONAYLANMAMIŞ — depoda stok oluşmadı."
                        : "Fatura ile mal kabul birebir uyuşuyor.";
                    // Returning here keeps the exact-match summary from being replaced by the
                    // difference summary below.
                    return sonuc;
                }
                var ozetSatirlar = sonuc.Lines.Where(l => l.HasDifference).ToList();
                // At most four differing lines are listed and the rest are counted; with six, four
                // appear followed by " … (+2 kalem)". A "+" is added only for positive
                // differences.
                sonuc.Summary = string.Join("; ", ozetSatirlar.Take(4).Select(l =>
                    $"{l.ProductName}: fatura {Bicim(l.InvoiceQuantity)}, mal kabul {Bicim(l.AcceptedQuantity)} ({(l.Difference > 0 ? "+" : "")}{Bicim(l.Difference)})")) +
                    (ozetSatirlar.Count > 4 ? $" … (+{ozetSatirlar.Count - 4} kalem)" : "");
            }
        }
        catch (Exception ex)
        {
            // The logger may be null; receipts or lines filled before the failure stay on the
            // result.
            _logger?.LogError(ex, "İade mutabakat önizlemesi üretilemedi (cari {CustomerId})", customerId);
            sonuc.Status = "MalKabulYok";
            sonuc.StatusText = "Mal Kabul Yok";
            sonuc.Summary = "Mal kabul mutabakatı okunamadı (bilgi amaçlı panel).";
        }
        return sonuc;
    }
}
