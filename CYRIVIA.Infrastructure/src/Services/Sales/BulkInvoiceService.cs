/*
 * Groups delivery notes by customer so that draft invoices can be previewed and then created per
 * customer. PreviewAsync reads the requested notes without writing anything. It skips notes that
 * have the wrong status or nothing open to invoice. For each remaining customer it builds a group
 * and estimates net and tax by prorating the order-line amounts. CreateDraftInvoicesAsync runs the
 * preview again and sends each group's note IDs to the sales invoice service, one call per
 * customer. It collects each outcome, so one customer's failure does not stop the others.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>Sevkiyat (çıkış listesi) irsaliyelerinden müşteri başına toplu taslak fatura.</summary>
public interface IBulkInvoiceService
{
    /// <summary>Hiçbir şey yazmadan müşteri gruplarını ve tahmini tutarları döndürür.</summary>
    Task<BulkInvoicePreview> PreviewAsync(List<int> deliveryNoteIds, CancellationToken ct = default);

    /// <summary>Önizlemedeki her müşteri grubu için bir taslak fatura kurar.</summary>
    Task<BulkInvoiceResult> CreateDraftInvoicesAsync(List<int> deliveryNoteIds, int? userId, CancellationToken ct = default);
}

public class BulkInvoiceService : IBulkInvoiceService
{
    private readonly CyriviaDbContext _context;
    private readonly ISalesInvoiceService _invoiceService;

    public BulkInvoiceService(CyriviaDbContext context, ISalesInvoiceService invoiceService)
    {
        _context = context;
        _invoiceService = invoiceService;
    }

    public async Task<BulkInvoicePreview> PreviewAsync(List<int> deliveryNoteIds, CancellationToken ct = default)
    {
        // The notes are loaded with their details and linked order lines, and soft-deleted notes
        // are excluded. Sorting by note number makes each group's ID and number lists follow that
        // order.
        var notlar = await _context.Set<DeliveryNote>().AsNoTracking()
            .Include(n => n.Customer).Include(n => n.Details).ThenInclude(d => d.SalesOrderDetail)
            .Where(n => deliveryNoteIds.Contains(n.Id) && !n.IsDeleted).OrderBy(n => n.DeliveryNoteNumber).ToListAsync(ct);
        var onizleme = new BulkInvoicePreview();
        foreach (var n in notlar)
        {
            var acik = n.Details.Where(d => !d.IsDeleted && d.OpenToInvoice > 0).ToList();
            // The status check runs before the open-quantity check. A cancelled note that still
            // has open lines is therefore reported by its status.
            if (n.Status is DeliveryNoteStatus.Draft or DeliveryNoteStatus.Cancelled or DeliveryNoteStatus.Returned)
                onizleme.SkippedNotes.Add($"{n.DeliveryNoteNumber}: durum {n.Status.ToString()}");
            else if (n.IsFullyInvoiced || acik.Count == 0)
                onizleme.SkippedNotes.Add($"{n.DeliveryNoteNumber}: faturalanacak açık miktar yok");
            else
            {
                // The group is found by customer with a linear search. A customer's first eligible
                // note creates the group. If no customer is loaded, the name falls back to
                // "Müşteri #id".
                var grup = onizleme.Groups.FirstOrDefault(g => g.CustomerId == n.CustomerId);
                if (grup == null)
                    onizleme.Groups.Add(grup = new BulkInvoiceCustomerGroup { CustomerId = n.CustomerId, CustomerName = n.Customer?.CompanyName ?? $"Müşteri #{n.CustomerId}" });
                grup.DeliveryNoteIds.Add(n.Id);
                grup.DeliveryNoteNumbers.Add(n.DeliveryNoteNumber);
                grup.LineCount += acik.Count;
                // Tahmin: sipariş satırının birim net tutarı ve vergisi × faturalanacak açık miktar.
                foreach (var d in acik)
                {
                    var s = d.SalesOrderDetail;
                    // Lines with no order line, or whose ordered quantity is not positive, add
                    // nothing to the estimate. They only add a warning, which also avoids dividing
                    // by zero.
                    if (s == null || s.OrderedQuantity <= 0) { onizleme.Warnings.Add($"{n.DeliveryNoteNumber}: sipariş satırı olmayan kalem fiyatsız tahmin edildi."); continue; }
                    // Example: an order line totals 1000 net for 10 units, with 180 tax. With 4
                    // units open to invoice, this adds 400 net and 72 tax.
                    grup.EstimatedNet += d.OpenToInvoice * s.LineTotal / s.OrderedQuantity;
                    grup.EstimatedTax += d.OpenToInvoice * s.TaxAmount / s.OrderedQuantity;
                }
                // The total is recomputed after every note, so it always equals the accumulated
                // net plus tax.
                grup.EstimatedTotal = grup.EstimatedNet + grup.EstimatedTax;
            }
        }
        // Requested IDs that did not load (missing or deleted) are reported. Except removes
        // duplicates, so a repeated missing ID is listed only once.
        foreach (var eksik in deliveryNoteIds.Except(notlar.Select(n => n.Id)))
            onizleme.SkippedNotes.Add($"#{eksik}: irsaliye bulunamadı");
        return onizleme;
    }

    public async Task<BulkInvoiceResult> CreateDraftInvoicesAsync(List<int> deliveryNoteIds, int? userId, CancellationToken ct = default)
    {
        // The preview is rebuilt at creation time, so eligibility reflects the current data rather
        // than an earlier preview.
        var onizleme = await PreviewAsync(deliveryNoteIds, ct);
        var sonuc = new BulkInvoiceResult { SkippedNotes = onizleme.SkippedNotes, Warnings = onizleme.Warnings };
        // Her müşteri kendi faturasını alır; biri başarısız olursa diğerleri devam eder.
        foreach (var g in onizleme.Groups)
        {
            // InvoiceId is set only on success. InvoiceNumber and InvoiceTotal are read from Data
            // whenever it is present, and the total is 0 when Data is null.
            var r = await _invoiceService.CreateInvoiceFromDeliveryNotesAsync(g.DeliveryNoteIds, ct);
            sonuc.CustomerResults.Add(new BulkInvoiceCustomerResult
            {
                CustomerId = g.CustomerId, CustomerName = g.CustomerName, DeliveryNoteCount = g.DeliveryNoteIds.Count,
                InvoiceId = r.IsSuccess ? r.Data!.Id : null, InvoiceNumber = r.Data?.InvoiceNumber,
                InvoiceTotal = r.Data?.TotalAmount ?? 0, Message = r.IsSuccess ? "Taslak fatura oluşturuldu." : r.ErrorMessage,
            });
        }
        return sonuc;
    }
}
