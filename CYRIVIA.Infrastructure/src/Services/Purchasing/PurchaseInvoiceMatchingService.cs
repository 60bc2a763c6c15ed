/*
 * Compares purchase invoices with their purchase order and goods receipt lines.
 * PurchaseInvoiceMatchingService checks each invoice line for quantity and price and derives one
 * matching status, which it writes on the invoice. Only on a full match does it set the unit cost
 * of the receipt lots to the net invoice price, leaving the save to the caller's context.
 * PurchaseInvoiceDiscrepancyService works read-only on its own context and totals how far net
 * invoice prices differ from order prices over the invoiced quantities.
 */
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// 3-yönlü eşleştirme: fatura satırı ↔ sipariş satırı (fiyat) ↔ mal kabul satırı (miktar). Satır
/// bağlantısı yoksa faturanın siparişinde/mal kabulünde aynı ürün aranır. Miktar farkı 0,001'i,
/// fiyat farkı sipariş fiyatının %1'ini aşarsa tutarsızlıktır. Tutarsızlık yoksa mal kabul lotlarının
/// birim maliyeti faturanın net birim fiyatına hizalanır. Sonuç faturaya yazılır; kaydetmek çağıranın işidir.
/// </summary>
public sealed class PurchaseInvoiceMatchingService : IPurchaseInvoiceMatchingService
{
    private const decimal MiktarToleransi = 0.001m;
    /// <summary>
    /// Relative to the order price: with an order price of 50 the allowed gap is 50 × 0.01 = 0.50.
    /// </summary>
    private const decimal FiyatToleransOrani = 0.01m;

    public async Task<InvoiceMatchingStatus> MatchAndReconcileAsync(CyriviaDbContext context, PurchaseInvoice invoice, CancellationToken ct = default)
    {
        // Lines already loaded on the invoice are used first and are queried only when none
        // qualify; lines without a product never take part.
        var satirlar = invoice.Details?.Where(d => !d.IsDeleted && d.ProductId != null).ToList();
        if (satirlar == null || satirlar.Count == 0)
            satirlar = await context.Set<PurchaseInvoiceDetail>()
                .Where(d => d.InvoiceId == invoice.Id && !d.IsDeleted && d.ProductId != null).ToListAsync(ct);
        if (satirlar.Count == 0)
            return invoice.MatchingStatus = InvoiceMatchingStatus.NotMatched;

        // Candidate order lines are all lines of the invoice's purchase order plus any line an
        // invoice line references directly.
        var siparisSatirlari = await context.Set<PurchaseOrderDetail>().AsNoTracking()
            .Where(d => (invoice.PurchaseOrderId != null && d.PurchaseOrderId == invoice.PurchaseOrderId)
                        || satirlar.Select(s => s.OrderDetailId).Contains(d.Id))
            .ToListAsync(ct);
        // Receipt lines follow the same candidate rule: the invoice's receipt plus directly
        // referenced receipt lines.
        var kabulSatirlari = await context.Set<GoodsReceiptDetail>()
            .Where(d => (invoice.GoodsReceiptId != null && d.ReceiptId == invoice.GoodsReceiptId)
                        || satirlar.Select(s => s.ReceiptDetailId).Contains(d.Id))
            .ToListAsync(ct);

        int eslesen = 0, eslesmeyen = 0, tutarsiz = 0;
        var hizalanacak = new List<(GoodsReceiptDetail Kabul, decimal NetFiyat)>();
        foreach (var s in satirlar)
        {
            // A direct link wins; otherwise the first candidate with the same product is taken, so
            // two invoice lines for one product both match that first candidate.
            var siparis = siparisSatirlari.FirstOrDefault(o => o.Id == s.OrderDetailId)
                          ?? siparisSatirlari.FirstOrDefault(o => o.ProductId == s.ProductId);
            var kabul = kabulSatirlari.FirstOrDefault(k => k.Id == s.ReceiptDetailId)
                        ?? kabulSatirlari.FirstOrDefault(k => k.ProductId == s.ProductId);
            // A line with neither counterpart counts as unmatched and takes no part in the price,
            // quantity or cost work.
            if (siparis == null && kabul == null) { eslesmeyen++; continue; }

            // A missing counterpart passes its check, since no receipt line means quantity passes
            // and no order line means price passes; with order price 50, an invoice price of 50.40
            // passes and 50.60 is a discrepancy.
            var miktarTamam = kabul == null || Math.Abs(s.Quantity - kabul.AcceptedQuantity) <= MiktarToleransi;
            var fiyatTamam = siparis == null || Math.Abs(s.UnitPrice - siparis.UnitPrice) <= siparis.UnitPrice * FiyatToleransOrani;
            if (miktarTamam && fiyatTamam) eslesen++; else tutarsiz++;
            if (kabul != null)
                hizalanacak.Add((kabul, s.UnitPrice * (1 - s.DiscountPercent / 100m)));
        }

        // Any discrepancy overrides everything else; then no matched line gives NotMatched, any
        // unmatched line gives PartiallyMatched, and otherwise the result is FullyMatched.
        var sonuc = tutarsiz > 0 ? InvoiceMatchingStatus.Discrepancy
            : eslesen == 0 ? InvoiceMatchingStatus.NotMatched
            : eslesmeyen > 0 ? InvoiceMatchingStatus.PartiallyMatched
            : InvoiceMatchingStatus.FullyMatched;

        if (sonuc == InvoiceMatchingStatus.FullyMatched)
        {
            // Receipt lines without a lot are skipped, and the lot cost changes stay tracked in
            // the caller's context.
            var lotIds = hizalanacak.Where(h => h.Kabul.InventoryLotId != null).Select(h => h.Kabul.InventoryLotId!.Value).ToList();
            var lotlar = await context.Set<InventoryLot>().Where(l => lotIds.Contains(l.Id)).ToListAsync(ct);
            foreach (var (kabul, netFiyat) in hizalanacak)
            {
                var lot = lotlar.FirstOrDefault(l => l.Id == kabul.InventoryLotId);
                if (lot != null) lot.UnitCost = netFiyat;
            }
        }
        // The assignment returns the stored value, so the invoice and the returned status always
        // agree.
        return invoice.MatchingStatus = sonuc;
    }
}

/// <summary>
/// Alış faturası fark analizi: faturanın net satır toplamı ile aynı miktarların sipariş fiyatıyla
/// tutarı arasındaki fark. Yon +1 fatura pahalı, −1 ucuz, 0 fark yok (0,01 TL altı).
/// </summary>
public sealed class PurchaseInvoiceDiscrepancyService
{
    /// <summary>
    /// ToplamFark is the invoice amount minus the order amount, rounded to 2 places; Ozet is null
    /// when there is no difference.
    /// </summary>
    public sealed record FarkAnalizi(decimal ToplamFark, int Yon, bool FarkVar, string? Ozet);

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PurchaseInvoiceDiscrepancyService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<FarkAnalizi> AnalyzeAsync(int invoiceId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var fatura = await ctx.Set<PurchaseInvoice>().AsNoTracking().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        // A missing invoice yields a zero, no-difference result rather than an error.
        if (fatura == null)
            return new FarkAnalizi(0m, 0, false, null);
        var satirlar = await ctx.Set<PurchaseInvoiceDetail>().AsNoTracking()
            .Where(d => d.InvoiceId == invoiceId && !d.IsDeleted && d.ProductId != null).ToListAsync(ct);
        var siparisSatirlari = await ctx.Set<PurchaseOrderDetail>().AsNoTracking()
            .Where(d => (fatura.PurchaseOrderId != null && d.PurchaseOrderId == fatura.PurchaseOrderId)
                        || satirlar.Select(s => s.OrderDetailId).Contains(d.Id))
            .ToListAsync(ct);

        decimal fark = 0m;
        foreach (var s in satirlar)
        {
            var siparis = siparisSatirlari.FirstOrDefault(o => o.Id == s.OrderDetailId)
                          ?? siparisSatirlari.FirstOrDefault(o => o.ProductId == s.ProductId);
            // Lines without a matching order line add nothing to the difference.
            if (siparis == null) continue;
            // For example, 10 units at 100 with a 10% discount against an order price of 85 give
            // 10 × (90 − 85) = +50, so the invoice is the more expensive one.
            fark += s.Quantity * (s.UnitPrice * (1 - s.DiscountPercent / 100m) - siparis.UnitPrice);
        }
        // After rounding, any non-zero value is at least 0.01, so the direction is 0 only when the
        // total rounds to zero; 0.004, for example, becomes 0.00.
        fark = decimal.Round(fark, 2);
        var yon = Math.Abs(fark) < 0.01m ? 0 : Math.Sign(fark);
        return new FarkAnalizi(fark, yon, yon != 0,
            yon == 0 ? null : $"Fatura sipariş fiyatlarından {Math.Abs(fark):N2} {(yon > 0 ? "fazla" : "eksik")}.");
    }
}
