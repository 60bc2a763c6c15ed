/*
 * Reports whether an imported e-document UUID still backs a live sales or purchase record, and
 * stamps a goods receipt with an e-despatch UUID plus its shipment details. HasPendingImportAsync
 * reads the staging row without tracking, then queries the sales or purchase tables depending on
 * the document type. CreateGoodsReceiptAsync changes the tracked receipt and staging entities but
 * never calls SaveChanges, so the caller must save the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>EDocumentImport service implementasyonu.</summary>
public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>UUID'ye ait içe aktarılmış belgenin bağlı olduğu satış faturası, satış iadesi veya alış faturası hâlâ geçerli mi kontrol eder.</summary>
    public async Task<bool> HasPendingImportAsync(string uuid, CyriviaDbContext context)
    {
        // Only staging rows with ImportedDate set count; if several rows share the UUID, the first
        // one returned is used.
        var staging = await context.EInvoices
            .AsNoTracking()
            .Where(e => e.UUID == uuid && e.ImportedDate != null)
            .Select(e => new { e.PurchaseInvoiceId, e.InvoiceId, e.Type })
            .FirstOrDefaultAsync();

        if (staging is null) return false;

        // EArchive rows link through InvoiceId; the result is true if that id matches a
        // non-deleted, non-cancelled sales invoice with type code "IADE", or a non-deleted sales
        // return.
        if (staging.Type == EInvoiceType.EArchive)
        {
            return staging.InvoiceId.HasValue
                && (await context.Set<SalesInvoice>()
                        .AnyAsync(i => i.Id == staging.InvoiceId.Value
                            && !i.IsDeleted
                            && i.InvoiceTypeCode == "IADE"
                            && i.Status != InvoiceStatus.Cancelled)
                    || await context.Set<SalesReturn>()
                        .AnyAsync(r => r.Id == staging.InvoiceId.Value && !r.IsDeleted));
        }

        // Every other type links through PurchaseInvoiceId and needs a non-deleted, non-cancelled
        // purchase invoice.
        if (staging.PurchaseInvoiceId.HasValue)
        {
            return await context.Set<PurchaseInvoice>()
                .AnyAsync(p => p.Id == staging.PurchaseInvoiceId.Value
                    && !p.IsDeleted
                    && (p.Status != PurchaseInvoiceStatus.Cancelled));
        }

        // A row with no linked purchase invoice counts as not pending.
        return false;
    }
    /// <summary>GoodsReceipt oluşturarak SevkiyatNo = UUID (mal alımı akışı).</summary>
    public async Task<Result<int>> CreateGoodsReceiptAsync(string uuid, int supplierId, int goodsReceiptId, CyriviaDbContext context,
        bool failIfInvalid = false, string? noteNumber = null, DateTime noteDate = default,
        string? vehiclePlate = null, string? trailerPlate = null, string? driverName = null, string? driverTcNo = null,
        string? carrierName = null, DateTime? shippedDate = null, IReadOnlyList<string>? extraTrailerPlates = null)
    {
        var receipt = await context.Set<GoodsReceipt>().FirstOrDefaultAsync(g => g.Id == goodsReceiptId);
        if (receipt == null) return Result<int>.Failure("GoodsReceipt bulunamadı.");

        receipt.SevkiyatNo = uuid;
        // Parts are added in a fixed order; whitespace-only strings, a default noteDate, a null
        // shippedDate and a null or empty plate list are skipped.
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(noteNumber)) meta.Add($"İrsaliye No: {noteNumber}");
        if (noteDate != default) meta.Add($"İrsaliye Tarih: {noteDate:dd.MM.yyyy}");
        if (shippedDate != null) meta.Add($"Sevk Tarih: {shippedDate.Value:dd.MM.yyyy}");
        if (!string.IsNullOrWhiteSpace(vehiclePlate)) meta.Add($"Araç Plaka: {vehiclePlate}");
        if (!string.IsNullOrWhiteSpace(trailerPlate)) meta.Add($"Dorse Plaka: {trailerPlate}");
        if (extraTrailerPlates is { Count: > 0 }) meta.Add($"Ek Plakalar: {string.Join(", ", extraTrailerPlates)}");
        if (!string.IsNullOrWhiteSpace(driverName)) meta.Add($"Sürücü: {driverName}");
        if (!string.IsNullOrWhiteSpace(driverTcNo)) meta.Add($"Sürücü TCKN: {driverTcNo}");
        if (!string.IsNullOrWhiteSpace(carrierName)) meta.Add($"Taşıyıcı Ünvan: {carrierName}");
        if (meta.Count > 0)
        {
            var line = "E-İrsaliye — " + string.Join(", ", meta);
            // For example, Notes "Kontrol" with plate "34 AB 12" becomes "Kontrol | E-İrsaliye —
            // Araç Plaka: 34 AB 12". Each call appends another line.
            receipt.Notes = string.IsNullOrWhiteSpace(receipt.Notes) ? line : $"{receipt.Notes} | {line}";
        }
        var staging = await context.Set<EInvoice>().FirstOrDefaultAsync(e => e.UUID == uuid);
        // A missing staging row is not an error; only the goods receipt link is skipped.
        if (staging != null) staging.GoodsReceiptId = goodsReceiptId;

        // The failure is returned after the receipt and staging changes are already applied to the
        // tracked entities.
        var error = failIfInvalid ? "E-İrsaliye mal kabulü geçersiz. Kabul iptal edildi." : null;
        if (error != null) return Result<int>.Failure(error);
        return Result<int>.Success(goodsReceiptId);
    }
}
