/*
 * Creates a confirmed purchase order from the given lines so that the received quantities can be
 * linked to order lines. Lines are merged by product and unit, a free order number and a currency
 * are picked, and the header is saved first so it has an Id. Each line is then priced from the
 * supplied context, the supplier's latest invoice, or the product's standard cost, and saved along
 * with the order totals. The result pairs the order number with a map from (product, unit) to the
 * new detail Id, or is null when no order can be created.
 */
using CYRIVIA.Application.Services;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia
{
    public partial class EDocumentImportService : IEDocumentImportService
    {
        /// <summary>
        /// Returns null only before anything is saved: when the line list is empty, when six number
        /// attempts all collide, or when no currency Id resolves.
        /// </summary>
        private async Task<(string OrderNumber, Dictionary<(int ProductId, int UnitId), int> Map)?> CreateAutoPurchaseOrderAsync(
            CYRIVIA.Infrastructure.Data.CyriviaDbContext context,
            int supplierId,
            int warehouseId,
            List<(int ProductId, decimal Qty, int ProductUnitId)> fazlaSatirlar,
            Dictionary<int, (decimal UnitPrice, decimal TaxRate, int? TaxId)> baglamFiyatlari,
            Dictionary<int, int> baglamBirimleri,
            int? baglamCurrencyId,
            List<ProductUnitConversion> cevrimPucs,
            List<Unit> cevrimUnits,
            string receiptNumber,
            string noteNumber,
            DateTime noteDate,
            int userId)
        {
            if (fazlaSatirlar.Count == 0) return null;

            // Lines with the same product and unit are summed. For example, 3 and 2 of product 5
            // in unit 1 become one line of 5, so each key in the returned map is unique.
            var birlestirilmis = fazlaSatirlar
                .GroupBy(f => new { f.ProductId, UnitId = f.ProductUnitId })
                .Select(g => new { g.Key.ProductId, g.Key.UnitId, Qty = g.Sum(x => x.Qty) })
                .ToList();

            string? siparisNo = null;
            // The first candidate uses seconds only. Retries add milliseconds and the attempt
            // index to differ from a number taken in the same second, and each attempt costs one
            // existence query.
            for (var deneme = 0; deneme < 6 && siparisNo == null; deneme++)
            {
                var aday = deneme == 0
                    ? $"POF{DateTime.Now:yyyyMMddHHmmss}"
                    : $"POF{DateTime.Now:yyyyMMddHHmmssfff}{deneme}";
                if (!await context.PurchaseOrders.AnyAsync(o => o.OrderNumber == aday))
                    siparisNo = aday;
            }
            if (siparisNo == null) return null;

            // The currency is taken from the context if it is positive, then from the currency
            // with code TRY, then from the first currency row. Zero means none was found.
            var currencyId = baglamCurrencyId ?? 0;
            if (currencyId <= 0)
            {
                currencyId = await context.Currencies
                    .Where(c => c.CurrencyCode == "TRY").Select(c => c.Id).FirstOrDefaultAsync();
            }
            if (currencyId <= 0)
            {
                currencyId = await context.Currencies.Select(c => c.Id).FirstOrDefaultAsync();
            }
            if (currencyId <= 0) return null;

            // A default note date falls back to today, and any time part is dropped.
            var orderDate = noteDate == default ? DateTime.Today : noteDate.Date;
            var siparis = new PurchaseOrder
            {
                OrderNumber = siparisNo,
                OrderDate = orderDate,
                RequestedDeliveryDate = orderDate,
                SupplierId = supplierId,
                DeliveryWarehouseId = warehouseId,
                CurrencyId = currencyId,
                Status = OrderStatus.Confirmed,
                Notes = $"Mal kabulden otomatik üretildi: {receiptNumber} / irsaliye {noteNumber} (sipariş dışı / fazla teslim)"
            };
            siparis.CreatedBy = userId > 0 ? userId : null;
            context.PurchaseOrders.Add(siparis);
            // Saving here assigns siparis.Id, which the detail rows below need as their foreign
            // key.
            await context.SaveChangesAsync();

            var pids = birlestirilmis.Select(g => g.ProductId).Distinct().ToList();
            var urunler = await context.Set<Product>().AsNoTracking().Where(pr => pids.Contains(pr.Id))
                .Select(pr => new { pr.Id, pr.StandardCost })
                .ToListAsync();
            var standardCostByProduct = urunler.ToDictionary(x => x.Id, x => x.StandardCost);

            var saticiId = supplierId;
            // Results are sorted newest invoice first, so First() in each group below yields the
            // latest positive price this supplier billed for the product.
            var sonFaturaFiyatlariRaw = await (
                from d in context.PurchaseInvoiceDetails.AsNoTracking()
                join inv in context.PurchaseInvoices.AsNoTracking() on d.InvoiceId equals inv.Id
                where d.ProductId != null && pids.Contains(d.ProductId.Value)
                      && inv.SupplierId == saticiId
                      && !inv.IsDeleted
                      && inv.Status != PurchaseInvoiceStatus.Cancelled
                      && d.UnitPrice > 0
                orderby inv.InvoiceDate descending
                select new { ProductId = d.ProductId!.Value, d.UnitPrice })
                .ToListAsync();
            var sonFaturaFiyatlari = sonFaturaFiyatlariRaw
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => g.First().UnitPrice);

            int line = 1;
            decimal subtotal = 0, taxTotal = 0;
            var donusMap = new Dictionary<(int ProductId, int UnitId), int>();
            foreach (var g in birlestirilmis)
            {
                var hasCtx = baglamFiyatlari.TryGetValue(g.ProductId, out var ctxPrice);
                // Price precedence is context price, then latest invoice price, then standard cost
                // (null counts as 0), then 0.
                var price = hasCtx
                    ? ctxPrice.UnitPrice
                    : sonFaturaFiyatlari.TryGetValue(g.ProductId, out var sf) ? sf
                    : standardCostByProduct.TryGetValue(g.ProductId, out var sc) ? sc.GetValueOrDefault() : 0m;

                // Only a context price is rescaled when the context unit differs from the line
                // unit. If the conversion of one line unit gives 12, a price of 10 becomes 120. A
                // non-positive result leaves the price unchanged.
                if (hasCtx && price > 0
                    && baglamBirimleri.TryGetValue(g.ProductId, out var prodUnit)
                    && prodUnit != g.UnitId)
                {
                    var q = OrderQuantityMath.Cevir(1m, g.UnitId, prodUnit, g.ProductId, cevrimPucs, cevrimUnits);
                    if (q > 0) price = Math.Round(price * q, 6);
                }

                // Tax comes only from the context, so invoice and standard-cost prices get a zero
                // rate and a null TaxId.
                var taxRate = hasCtx ? ctxPrice.TaxRate : 0m;
                // Example: quantity 3 at price 120 with rate 20 gives a line total of 360 and tax
                // of 72, both rounded to 4 decimals.
                var lineTotal = Math.Round(g.Qty * price, 4);
                var taxAmount = Math.Round(lineTotal * taxRate / 100m, 4);
                var d = new PurchaseOrderDetail
                {
                    PurchaseOrderId = siparis.Id,
                    LineNumber = line++,
                    ProductId = g.ProductId,
                    UnitId = g.UnitId,
                    OrderedQuantity = g.Qty,
                    ReceivedQuantity = 0,
                    UnitPrice = price,
                    LineTotal = lineTotal,
                    TaxRate = taxRate,
                    TaxAmount = taxAmount,
                    TaxId = hasCtx ? ctxPrice.TaxId : null
                };
                context.Set<PurchaseOrderDetail>().Add(d);
                subtotal += lineTotal;
                taxTotal += taxAmount;
            }
            siparis.Subtotal = subtotal;
            siparis.TaxAmount = taxTotal;
            siparis.TotalAmount = subtotal + taxTotal;
            await context.SaveChangesAsync();

            // After the second save the detail Ids are set, so tracked details of this order are
            // read back into the map, one per merged line.
            foreach (var el in context.ChangeTracker.Entries<PurchaseOrderDetail>().Select(e => e.Entity)
                                         .Where(d => d.PurchaseOrderId == siparis.Id))
                donusMap[(el.ProductId, el.UnitId)] = el.Id;

            return (siparisNo, donusMap);
        }
    }
}
