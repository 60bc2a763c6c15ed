/*
 * Builds sales invoices from shipped delivery notes and records payments against existing
 * invoices. The two delivery-note methods load notes with their lines, products, units and linked
 * order lines, and check status and invoiced state. They then turn every line's open-to-invoice
 * quantity into a CreateSalesInvoiceDto and pass it to CreateInvoiceAsync, which performs the
 * actual creation. Price, discount and tax come from the linked sales order line. The static
 * lot-number helper finds a return lot name that is not yet used for a warehouse and product.
 * RecordPaymentAsync updates paid amount and status inside one database transaction.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// İrsaliyeden fatura oluşturur.
    /// Sadece irsaliyedeki faturalanmamış miktarlar faturaya dönüşür.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> CreateInvoiceFromDeliveryNoteAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The order line is loaded with each detail because it supplies unit price, discount
            // and tax rate below; the order and its customer supply currency and payment term.
            var deliveryNote = await _context.DeliveryNotes
                .Include(d => d.SalesOrder)
                    .ThenInclude(o => o.Customer)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.Product)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.Unit)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.SalesOrderDetail)
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);

            // Lookup failures, validation failures and exceptions all come back as a failed Result
            // rather than being thrown, so callers check the Result only.
            if (deliveryNote == null)
            {
                return Result<SalesInvoiceDto>.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");
            }

            // Sadece sevk edilmiş (onaylanıp stoğu düşülmüş) veya teslim edilmiş irsaliyeler faturalandırılabilir
            if (deliveryNote.Status != DeliveryNoteStatus.Delivered && deliveryNote.Status != DeliveryNoteStatus.Shipped)
            {
                return Result<SalesInvoiceDto>.Failure("Sadece onaylanmış veya teslim edilmiş irsaliyelerden fatura kesilebilir.");
            }

            // The header flag catches fully invoiced notes early; the per-line filter below also
            // covers notes whose flag is unset but whose lines have nothing open.
            if (deliveryNote.IsFullyInvoiced)
            {
                return Result<SalesInvoiceDto>.Failure($"İrsaliye tam faturalanmış: {deliveryNote.DeliveryNoteNumber}");
            }

            // Açık faturalanmamış miktar olan satırları bul
            var invoiceableDetails = deliveryNote.Details
                .Where(d => d.OpenToInvoice > 0)
                .ToList();

            if (invoiceableDetails.Count == 0)
            {
                return Result<SalesInvoiceDto>.Failure("Bu irsaliyede faturalanacak açık miktar kalmadı.");
            }

            // Due date is fixed at 30 days after the invoice date, both taken from local time;
            // with no open lines this point is never reached.
            var createInvoiceDto = new CreateSalesInvoiceDto
            {
                InvoiceDate = DateTime.Now,
                DueDate = DateTime.Now.AddDays(30),
                SalesOrderId = deliveryNote.SalesOrderId,
                CustomerId = deliveryNote.CustomerId,
                DeliveryNoteId = deliveryNoteId,
                DispatchDate = deliveryNote.DeliveryDate,
                DispatchNumber = deliveryNote.DeliveryNoteNumber,
                CurrencyId = deliveryNote.SalesOrder.CurrencyId,
                PaymentTermId = deliveryNote.SalesOrder.PaymentTermId,
                Details = invoiceableDetails.Select(d => new CreateSalesInvoiceDetailDto
                {
                    LineNumber = d.LineNumber,
                    SalesOrderDetailId = d.SalesOrderDetailId,
                    DeliveryNoteDetailId = d.Id,
                    ProductId = d.ProductId,
                    Quantity = d.OpenToInvoice,
                    UnitId = d.UnitId,
                    // Fiyat bilgilerini sipariş detayından alıyoruz
                    UnitPrice = d.SalesOrderDetail?.UnitPrice ?? 0,
                    DiscountPercent = d.SalesOrderDetail?.DiscountPercentage ?? 0,
                    TaxId = 0,
                    TaxRate = d.SalesOrderDetail?.TaxRate ?? 18
                }).ToList()
            };

            // Any result or failure from the shared creation path is returned unchanged.
            return await CreateInvoiceAsync(createInvoiceDto, cancellationToken);
        }
        catch (Exception ex)
        {
            return Result<SalesInvoiceDto>.Failure($"İrsaliye için fatura oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Birden fazla irsaliyeden tek fatura oluşturur.
    /// Tüm irsaliyelerdeki faturalanmamış ürünler tek faturada birleştirilir.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> CreateInvoiceFromDeliveryNotesAsync(List<int> deliveryNoteIds, CancellationToken cancellationToken = default)
    {
        try
        {
            if (deliveryNoteIds == null || deliveryNoteIds.Count == 0)
            {
                return Result<SalesInvoiceDto>.Failure("En az bir irsaliye seçilmelidir.");
            }

            // The Contains filter becomes an IN query, so each matching note is returned once.
            var deliveryNotes = await _context.DeliveryNotes
                .Include(d => d.Customer)
                .Include(d => d.SalesOrder)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.Product)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.Unit)
                .Include(d => d.Details)
                    .ThenInclude(dd => dd.SalesOrderDetail)
                .Where(d => deliveryNoteIds.Contains(d.Id))
                .ToListAsync(cancellationToken);

            // A missing ID makes the counts differ; a duplicate ID does too, since the query
            // returns that note once, so either case fails here.
            if (deliveryNotes.Count != deliveryNoteIds.Count)
            {
                return Result<SalesInvoiceDto>.Failure("Bazı irsaliyeler bulunamadı.");
            }

            // Tüm irsaliyeler aynı müşteriye ait olmalı
            var customerIds = deliveryNotes.Select(d => d.CustomerId).Distinct().ToList();
            // One invoice can only have one customer, so mixing customers is rejected before any
            // line is gathered.
            if (customerIds.Count > 1)
            {
                return Result<SalesInvoiceDto>.Failure("Birden fazla irsaliyeden fatura oluşturmak için tüm irsaliyeler aynı müşteriye ait olmalıdır.");
            }

            // Taslak, iptal edilmiş veya iade edilmiş irsaliyeler faturalandırılamaz
            var invalidStatus = deliveryNotes.FirstOrDefault(d => d.Status is DeliveryNoteStatus.Draft or DeliveryNoteStatus.Cancelled or DeliveryNoteStatus.Returned);
            if (invalidStatus != null)
            {
                return Result<SalesInvoiceDto>.Failure($"Sadece onaylanmış, sevk edilmiş veya teslim edilmiş irsaliyelerden fatura kesilebilir: {invalidStatus.DeliveryNoteNumber}");
            }

            // Tam faturalanmış irsaliye kontrolü
            var fullyInvoiced = deliveryNotes.FirstOrDefault(d => d.IsFullyInvoiced);
            if (fullyInvoiced != null)
            {
                return Result<SalesInvoiceDto>.Failure($"Tam faturalanmış irsaliye var: {fullyInvoiced.DeliveryNoteNumber}");
            }

            // Tüm irsaliyelerden faturalanabilir satırları topla
            var allInvoiceableDetails = deliveryNotes
                .SelectMany(dn => dn.Details.Where(d => d.OpenToInvoice > 0).Select(d => new { Detail = d, DeliveryNote = dn }))
                .ToList();

            if (allInvoiceableDetails.Count == 0)
            {
                return Result<SalesInvoiceDto>.Failure("Seçilen irsaliyelerde faturalanacak açık miktar kalmadı.");
            }

            // Fatura satır numarası için sayaç
            int lineNum = 1;

            // Referans olarak ilk irsaliyenin siparişini kullan
            var firstDeliveryNote = deliveryNotes.First();

            // Order-level fields such as order ID, currency, payment term and dispatch date come
            // from the first loaded note only, with currency defaulting to 1 when that note has no
            // order.
            var createInvoiceDto = new CreateSalesInvoiceDto
            {
                InvoiceDate = DateTime.Now,
                DueDate = DateTime.Now.AddDays(30),
                SourceType = "IRSALIYE",
                SalesOrderId = firstDeliveryNote.SalesOrderId,
                CustomerId = firstDeliveryNote.CustomerId,
                DeliveryNoteIds = deliveryNoteIds,
                CurrencyId = firstDeliveryNote.SalesOrder?.CurrencyId ?? 1,
                PaymentTermId = firstDeliveryNote.SalesOrder?.PaymentTermId,
                DispatchDate = firstDeliveryNote.DeliveryDate,
                DispatchNumber = string.Join(", ", deliveryNotes.Select(d => d.DeliveryNoteNumber)),
                Details = allInvoiceableDetails.Select(x => new CreateSalesInvoiceDetailDto
                {
                    LineNumber = lineNum++,
                    SalesOrderDetailId = x.Detail.SalesOrderDetailId,
                    DeliveryNoteDetailId = x.Detail.Id,
                    ProductId = x.Detail.ProductId,
                    Quantity = x.Detail.OpenToInvoice,
                    UnitId = x.Detail.UnitId,
                    UnitPrice = x.Detail.SalesOrderDetail?.UnitPrice ?? 0,
                    DiscountPercent = x.Detail.SalesOrderDetail?.DiscountPercentage ?? 0,
                    TaxId = 0,
                    TaxRate = x.Detail.SalesOrderDetail?.TaxRate ?? 20
                }).ToList()
            };

            return await CreateInvoiceAsync(createInvoiceDto, cancellationToken);
        }
        catch (Exception ex)
        {
            return Result<SalesInvoiceDto>.Failure($"İrsaliyelerden fatura oluşturulurken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Lot numarası üret: IADE-{FATURA_NO}-{SATIR_NO}
    /// Lot kuralı: VARCHAR(50). Mevcut ise -2, -3 ... eki alır.
    /// </summary>
    private Task<string> GenerateReturnLotNumberAsync(int warehouseId, int productId, string invoiceNumber, int lineNumber, CancellationToken ct)
        => GenerateReturnLotNumberAsync(_context, warehouseId, productId, invoiceNumber, lineNumber, ct);

    internal static async Task<string> GenerateReturnLotNumberAsync(CyriviaDbContext context, int warehouseId, int productId, string invoiceNumber, int lineNumber, CancellationToken ct = default)
    {
        string core = $"IADE-{invoiceNumber}-{lineNumber}";
        // The core is cut to 46 characters so that a numbered suffix of up to "-50" still fits in
        // 50 characters.
        if (core.Length > 46) core = core.Substring(0, 46);

        for (int i = 1; i <= 50; i++)
        {
            var candidate = i == 1 ? core : $"{core}-{i}";
            var exists = await context.Set<InventoryLot>()
                .AnyAsync(l => l.WarehouseId == warehouseId && l.ProductId == productId && l.LotNumber == candidate, ct);
            if (!exists) return candidate;
        }

        // If all 50 candidates are taken, the local time as HHmmss is appended instead, with no
        // further existence check.
        return $"{core}-{DateTime.Now:HHmmss}";
    }

    /// <summary>
    /// Returns true only when a UUID is present and the notes contain the fixed marker text; a
    /// missing UUID always gives false.
    /// </summary>
    private static bool IsImportedFromGartevia(string? uuid, string? notes)
    {
        if (!string.IsNullOrEmpty(uuid)) return notes?.Contains("GARTEVIA giden") ?? false;
        return false;
    }

    /// <summary>
    /// Faturadan yapılan ödemeleri kaydeder
    /// </summary>
    public async Task<Result> RecordPaymentAsync(CreateInvoicePaymentDto dto, CancellationToken cancellationToken = default)
    {
        // The transaction wraps the read and the update; early returns and exceptions leave it
        // uncommitted, and disposing it in finally discards it.
        var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var invoice = await _context.SalesInvoices
                .FindAsync(new object[] { dto.InvoiceId }, cancellationToken);

            if (invoice == null)
                return Result.Failure($"Fatura bulunamadı. ID: {dto.InvoiceId}");

            if (invoice.Status != InvoiceStatus.Approved && invoice.Status != InvoiceStatus.Sent)
                return Result.Failure("Sadece onaylanmış/gönderilmiş faturalara ödeme kaydedilebilir.");

            // A payment over the remaining amount is refused, so paid amount cannot be pushed past
            // the total through this method.
            var remainingAmount = invoice.RemainingAmount;
            if (dto.PaymentAmount > remainingAmount)
                return Result.Failure($"Ödeme tutarı kalan tutardan fazla olamaz. Kalan: {remainingAmount}, Ödeme: {dto.PaymentAmount}");

            invoice.PaidAmount += dto.PaymentAmount;
            
            // With total 100, paid 60 and a payment of 40, paid reaches 100, so the invoice
            // becomes Paid and Closed; a payment of 20 instead leaves it Partial and keeps its
            // status.
            if (invoice.PaidAmount >= invoice.TotalAmount)
            {
                invoice.PaymentStatus = PaymentStatus.Paid;
                invoice.Status = InvoiceStatus.Closed;
            }
            else if (invoice.PaidAmount > 0)
            {
                invoice.PaymentStatus = PaymentStatus.Partial;
            }

            // Changes are saved before commit so they run inside the open transaction.
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Ödeme kaydedilirken hata oluştu: {ex.Message}");
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }
}
