/*
 * Updates each purchased product's standard cost from a purchase invoice and logs each change as a
 * price history row. Invoice lines are reduced to one unit price per product, the matching
 * products are loaded, and changed prices are written both to a new history entry and to the
 * tracked product. Nothing is saved here, so the caller must save the context afterwards.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

public static class PurchasePriceHistoryHelper
{
    /// <summary>
    /// Fatura alımında ürün maliyet fiyatını günceller ve fiyat geçmişi kaydı oluşturur
    /// </summary>
    public static async Task TrackAsync(CyriviaDbContext ctx, PurchaseInvoice invoice, IReadOnlyCollection<PurchaseInvoiceDetail> details, CancellationToken ct = default)
    {
        if (invoice == null || details == null || details.Count == 0)
            return;

        // İade faturasında fiyat güncellenmez
        if (string.Equals(invoice.InvoiceTypeCode, "IADE", StringComparison.OrdinalIgnoreCase))
            return;

        // Only the last line per product counts, and the quantity filter prevents division by
        // zero. For example, LineTotal 100 and Quantity 3 give 33.3333.
        var sonNetFiyatlar =
            details
                .Where(d => d.ProductId.HasValue && d.Quantity > 0)
                .GroupBy(d => d.ProductId!.Value)
                .ToDictionary(
                    g => g.Key,
                    g => Math.Round(g.Last().LineTotal / g.Last().Quantity, 4));

        if (sonNetFiyatlar.Count == 0)
            return;

        var fiyatPidler = sonNetFiyatlar.Keys.ToList();
        var products = await ctx.Set<Product>()
            .Where(p => fiyatPidler.Contains(p.Id))
            .ToListAsync(ct);

        // Product ids with no matching product are skipped.
        foreach (var prod in products)
        {
            var yeniFiyat = sonNetFiyatlar[prod.Id];
            // A product priced in another currency is skipped, because no conversion is done.
            if (yeniFiyat <= 0 || prod.CurrencyId != invoice.CurrencyId)
                continue;

            var eskiFiyat = prod.StandardCost;
            // Differences below 0.0001 count as no change and add no history row. A product with
            // no earlier cost is always recorded.
            if (eskiFiyat.HasValue && Math.Abs(eskiFiyat.Value - yeniFiyat) < 0.0001m)
                continue;

            ctx.ProductPurchasePriceHistories.Add(new ProductPurchasePriceHistory
            {
                ProductId = prod.Id,
                SupplierId = invoice.SupplierId,
                OldPrice = eskiFiyat,
                NewPrice = yeniFiyat,
                CurrencyId = invoice.CurrencyId,
                InvoiceNumber = invoice.InvoiceNumber,
                InvoiceDate = invoice.InvoiceDate
            });

            // This is set after the history row so that OldPrice keeps the previous cost.
            prod.StandardCost = yeniFiyat;
        }
    }
}
