/*
 * Previews how a supplier delivery's lines would be spread over open purchase order details,
 * without writing anything to the database. Line quantities are first turned into each product's
 * base unit, using the defined unit conversions or, when the unit code is KOL, KOLI or KOLİ, the
 * product's pack quantity. Each line then takes from the remaining open quantity of matching order
 * details, in the order the detail query returns them, so earlier lines shrink what later lines
 * can take. Quantity that fits nowhere is reported as SiparisDisi, and a per-order text summary is
 * put in Ozet.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    public async Task<OrderAllocationPreview> PreviewOrderAllocationAsync(
        int supplierId,
        IReadOnlyList<(int ProductId, int? UnitId, decimal Quantity)> lines,
        IReadOnlyList<int>? purchaseOrderIds,
        CancellationToken ct = default)
    {
        var preview = new OrderAllocationPreview();

        // Lines with a non-positive product id or quantity are dropped before any work, and a null
        // list counts as empty.
        var validLines = (lines ?? Array.Empty<(int ProductId, int? UnitId, decimal Quantity)>())
            .Where(l => l.ProductId > 0 && l.Quantity > 0)
            .ToList();
        // Order ids are filtered and de-duplicated. An empty result does not stop the method
        // early; it sends the preview down the SiparisDisi-only path further on.
        var orderIds = purchaseOrderIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();

        // With no valid lines, the preview is returned with its default values and no database
        // context is opened.
        if (validLines.Count == 0)
            return preview;

        using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var productIds = validLines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Set<Product>()
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.BaseUnitId, p.ProductCode, p.PackQuantity })
            .ToListAsync(ct);

        var baseUnitByProduct = products.ToDictionary(p => p.Id, p => p.BaseUnitId);
        var productCodes = products.ToDictionary(p => p.Id, p => p.ProductCode);
        // Only products with a positive pack quantity get an entry, so the pack fallback below
        // cannot multiply by zero or null.
        var packQuantities = products
            .Where(p => p.PackQuantity.HasValue && p.PackQuantity.Value > 0)
            .ToDictionary(p => p.Id, p => p.PackQuantity!.Value);

        var conversions = await db.ProductUnitConversions
            .AsNoTracking()
            .Where(c => !c.IsDeleted && productIds.Contains(c.ProductId))
            .ToListAsync(ct);

        var units = await db.Units
            .AsNoTracking()
            .Where(u => !u.IsDeleted)
            .ToListAsync(ct);
        var unitCodes = units.ToDictionary(u => u.Id, u => u.UnitCode);

        // Kalemler ürünün temel birimine çevrilir
        var normalized = new List<(int ProductId, decimal Quantity, int UnitId)>();
        foreach (var line in validLines)
        {
            var qty = line.Quantity;
            // A line without a unit takes the product's base unit. If the product was not found,
            // the unit is 0.
            var unitId = line.UnitId ?? (baseUnitByProduct.TryGetValue(line.ProductId, out var defaultUnitId) ? defaultUnitId : 0);

            // Conversion is tried only for a given unit that differs from the base unit. If both
            // conversion routes fail, the line keeps its original quantity and unit.
            if (line.UnitId.HasValue
                && baseUnitByProduct.TryGetValue(line.ProductId, out var baseUnitId)
                && baseUnitId != line.UnitId.Value)
            {
                var converted = UnitConversionHelper.Convert(
                    qty,
                    line.UnitId.Value,
                    baseUnitId,
                    conversions.Where(c => c.ProductId == line.ProductId),
                    units);

                var sourceCode = (units.FirstOrDefault(u => u.Id == line.UnitId)?.UnitCode ?? "").Trim().ToUpperInvariant();

                // Dönüşüm tanımı yoksa koli için ambalaj miktarı kullanılır
                if (!(converted > 0)
                    && (sourceCode == "KOL" || sourceCode == "KOLI" || sourceCode == "KOLİ")
                    && packQuantities.TryGetValue(line.ProductId, out var pack))
                {
                    converted = qty * pack;
                }

                if (converted > 0)
                {
                    qty = converted.Value;
                    unitId = baseUnitId;
                }
            }

            normalized.Add((line.ProductId, qty, unitId));
        }

        // ToplamIrsaliye adds up normalized quantities, which can mix units when a line could not
        // be converted.
        preview.ToplamIrsaliye = normalized.Sum(n => n.Quantity);

        if (orderIds.Count == 0)
        {
            preview.SiparisDisi = preview.ToplamIrsaliye;
            preview.Ozet = "Hiçbir sipariş işaretli değil — irsaliye SİPARİŞSİZ aktarılacak.";
            return preview;
        }

        var openDetails = await QueryOpenOrderDetailsAsync(db, supplierId, productIds, orderIds);
        var reserved = await QueryReservedByOrderDetailAsync(db, openDetails.Select(d => d.Id), ct);

        // The open quantity is ordered minus received minus reserved, floored at zero. For
        // example, 100 ordered, 30 received and 20 reserved leave 50.
        var remaining = openDetails.ToDictionary(
            d => d.Id,
            d => Math.Max(0m, d.OrderedQuantity - d.ReceivedQuantity - (reserved.TryGetValue(d.Id, out var r) ? r : 0m)));
        // This snapshot is taken before allocation so each preview row can show KalanOnce next to
        // KalanSonra.
        var remainingBefore = new Dictionary<int, decimal>(remaining);
        var allocated = new Dictionary<int, decimal>();

        foreach (var item in normalized)
        {
            var left = item.Quantity;

            foreach (var detail in openDetails.Where(d => d.ProductId == item.ProductId))
            {
                if (left <= 0)
                    break;

                var open = remaining.TryGetValue(detail.Id, out var o) ? o : 0m;
                if (open <= 0)
                    continue;

                // The detail's open quantity is compared in the line's unit. A detail whose
                // quantity cannot be converted to a positive value is skipped.
                var openInLineUnit = OrderQuantityMath.Cevir(open, detail.UnitId, item.UnitId, item.ProductId, conversions, units);
                if (openInLineUnit <= 0)
                    continue;

                var take = Math.Min(openInLineUnit, left);
                // When the line takes everything that is open, the order-unit amount is exactly
                // open rather than a back-conversion. This keeps rounding from leaving a small
                // remainder.
                var takeInOrderUnit = take >= openInLineUnit
                    ? open
                    : OrderQuantityMath.Cevir(take, item.UnitId, detail.UnitId, item.ProductId, conversions, units);

                remaining[detail.Id] = Math.Max(0m, open - takeInOrderUnit);
                allocated[detail.Id] = (allocated.TryGetValue(detail.Id, out var a) ? a : 0m) + takeInOrderUnit;
                left -= take;
                // ToplamTahsis counts in line units, while allocated and each row's Tahsis are in
                // the order detail's unit.
                preview.ToplamTahsis += take;
            }

            // Whatever a line could not place on any detail is added to SiparisDisi.
            if (left > 0)
                preview.SiparisDisi += left;
        }

        // Rows follow the detail order, and only details that received a positive allocation
        // appear.
        foreach (var detail in openDetails)
        {
            var tahsis = allocated.TryGetValue(detail.Id, out var t) ? t : 0m;
            if (tahsis <= 0)
                continue;

            preview.Satirlar.Add(new OrderAllocationPreviewLine
            {
                PurchaseOrderId = detail.PurchaseOrderId,
                OrderNumber = detail.PurchaseOrder?.OrderNumber ?? "",
                ProductCode = productCodes.TryGetValue(detail.ProductId, out var code) ? code : "",
                UnitCode = unitCodes.TryGetValue(detail.UnitId, out var unitCode) ? unitCode : "",
                KalanOnce = remainingBefore.TryGetValue(detail.Id, out var before) ? before : 0m,
                Tahsis = tahsis,
                KalanSonra = remaining.TryGetValue(detail.Id, out var after) ? after : 0m
            });
        }

        var summary = new StringBuilder();
        // Rows are grouped by order number, so details with a missing order number share the
        // empty-string group.
        foreach (var group in preview.Satirlar.GroupBy(s => s.OrderNumber))
        {
            if (summary.Length > 0)
                summary.AppendLine();
            summary.Append($"{group.Key} → ");
            summary.Append(string.Join(" · ", group.Select(s => $"{s.ProductCode} {s.Tahsis:N0} {s.UnitCode}")));
        }

        // The overflow warning is added after any order groups. The no-open-quantity message
        // appears only when nothing was allocated and nothing overflowed.
        if (preview.SiparisDisi > 0)
        {
            if (summary.Length > 0)
                summary.AppendLine();
            summary.Append($"⚠ {preview.SiparisDisi:N0} birim hiçbir siparişe SIĞMIYOR — aktarımda ne yapılacağı sorulacak.");
        }
        else if (summary.Length == 0)
        {
            summary.Append("İşaretli siparişlerde bu irsaliyedeki ürünler için açık kalan YOK — tamamı sipariş dışı kalacak.");
        }

        preview.Ozet = summary.ToString();
        return preview;
    }
}
