/*
 * Reads sales invoices together with their customer, order, delivery note, currency, payment term,
 * billing address and line data. It also builds a draft invoice from the part of an order that is
 * not yet invoiced, and deletes invoices permanently. Reads go through FaturaSorgusu with
 * AsNoTracking, so the loaded entities are only mapped to DTOs and are never saved back. The
 * single injected DbContext is shared by every method on the instance, so calls on one instance
 * must not run at the same time.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış faturası: okuma, siparişten fatura, silme ve fatura adresi çözümü. Fatura kesme,
/// iptal, e-Fatura ve ödeme diğer parçalardadır.
/// </summary>
public partial class SalesInvoiceService : ISalesInvoiceService
{
    private readonly CyriviaDbContext _context;
    private readonly IEInvoiceService _eInvoiceService;
    private readonly ICodeSequenceService _codeSequenceService;
    /// <summary>
    /// The constructor defaults this to null, so the service can be built without a posting service
    /// and any use of it has to allow for its absence.
    /// </summary>
    private readonly IAccountingPostingService? _postingService;

    public SalesInvoiceService(CyriviaDbContext context, IEInvoiceService eInvoiceService,
        ICodeSequenceService codeSequenceService, IAccountingPostingService? postingService = null)
    {
        _context = context;
        _eInvoiceService = eInvoiceService;
        _codeSequenceService = codeSequenceService;
        _postingService = postingService;
    }

    public async Task<Result<SalesInvoiceDto>> GetInvoiceByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        // There is no IsDeleted filter here, so a soft-deleted invoice is still returned by id.
        var invoice = await FaturaSorgusu().AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, cancellationToken);
        return invoice == null
            ? Result<SalesInvoiceDto>.Failure($"Fatura bulunamadı. ID: {id}")
            : Result<SalesInvoiceDto>.Success(MapToDto(invoice));
    }

    public async Task<Result<List<SalesInvoiceDto>>> GetInvoicesByOrderIdAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // An invoice belongs to the order either through its header SalesOrderId or through any
        // line whose SalesOrderDetailId points to a line of that order. An invoice that gathers
        // lines from several orders therefore appears under each of them.
        var faturalar = await FaturaSorgusu().AsNoTracking()
            .Where(i => !i.IsDeleted && (i.SalesOrderId == orderId
                        || i.Details.Any(d => d.SalesOrderDetailId != null
                            && _context.Set<SalesOrderDetail>().Any(s => s.Id == d.SalesOrderDetailId && s.SalesOrderId == orderId))))
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .ToListAsync(cancellationToken);
        return Result<List<SalesInvoiceDto>>.Success(faturalar.Select(MapToDto).ToList());
    }

    public async Task<Result<List<SalesInvoiceDto>>> GetInvoicesByCustomerIdAsync(int customerId, CancellationToken cancellationToken = default)
    {
        var faturalar = await FaturaSorgusu().AsNoTracking()
            .Where(i => !i.IsDeleted && i.CustomerId == customerId)
            .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id)
            .ToListAsync(cancellationToken);
        return Result<List<SalesInvoiceDto>>.Success(faturalar.Select(MapToDto).ToList());
    }

    /// <summary>
    /// Siparişin faturalanmamış miktarlarından (sipariş − faturalanan) fatura taslağı. Fiyat,
    /// iskonto ve KDV sipariş satırından gelir; vade siparişin ödeme vadesinden hesaplanır.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> CreateInvoiceFromOrderAsync(int orderId, CancellationToken cancellationToken = default)
    {
        var order = await _context.Set<SalesOrder>()
            .Include(o => o.Details)
            .Include(o => o.PaymentTerm)
            .FirstOrDefaultAsync(o => o.Id == orderId && !o.IsDeleted, cancellationToken);
        if (order == null) return Result<SalesInvoiceDto>.Failure($"Sipariş bulunamadı. ID: {orderId}");
        // Only draft and cancelled orders are refused; every other status, shipped and delivered
        // included, may be invoiced.
        if (order.Status is OrderStatus.Draft or OrderStatus.Cancelled)
            return Result<SalesInvoiceDto>.Failure("Yalnız onaylı sipariş faturalanabilir.");
        // Only lines with a positive remainder are taken. Example: ordered 10 and invoiced 6 gives
        // an invoice line for 4, while ordered 5 and invoiced 5 is skipped.
        var satirlar = order.Details.Where(d => !d.IsDeleted && d.OrderedQuantity - d.InvoicedQuantity > 0)
            .OrderBy(d => d.LineNumber).ToList();
        if (satirlar.Count == 0)
            return Result<SalesInvoiceDto>.Failure($"Sipariş tam faturalanmış: {order.OrderNumber}");

        // An order without a payment term gets 0 days, so the due date is today.
        var vadeGun = order.PaymentTerm?.DueDays ?? 0;
        // InvoiceDate carries the current local time, while DueDate counts from today's midnight.
        return await CreateInvoiceAsync(new CreateSalesInvoiceDto
        {
            InvoiceDate = DateTime.Now,
            DueDate = DateTime.Today.AddDays(vadeGun),
            SalesOrderId = order.Id,
            CustomerId = order.CustomerId,
            CustomerBranchId = order.CustomerBranchId,
            CurrencyId = order.CurrencyId,
            ExchangeRate = order.ExchangeRate,
            PaymentTermId = order.PaymentTermId,
            Details = satirlar.Select(d => new CreateSalesInvoiceDetailDto
            {
                LineNumber = d.LineNumber,
                SalesOrderDetailId = d.Id,
                ProductId = d.ProductId,
                UnitId = d.UnitId,
                Quantity = d.OrderedQuantity - d.InvoicedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitPrice = d.UnitPrice,
                DiscountPercent = d.DiscountPercentage,
                TaxRate = d.TaxRate,
            }).ToList(),
        }, cancellationToken);
    }

    /// <summary>
    /// Faturayı kalıcı siler: yalnız taslak ya da iptal edilmiş fatura; e-Faturası gönderilmiş ya
    /// da muhasebeleşmiş fatura yalnız force ile. Taslak faturanın irsaliye/sipariş faturalanan
    /// miktarı zaten işlenmediğinden geri alınacak bir şey yoktur.
    /// </summary>
    public async Task<Result> DeleteInvoiceAsync(int id, CancellationToken cancellationToken = default, bool force = false)
    {
        // Soft-deleted invoices are not filtered out here, so one can still be removed
        // permanently.
        var invoice = await _context.Set<SalesInvoice>().Include(i => i.Details)
            .FirstOrDefaultAsync(i => i.Id == id, cancellationToken);
        if (invoice == null) return Result.Failure($"Fatura bulunamadı. ID: {id}");
        // Status is checked before force, so even force cannot delete an invoice in any other
        // status.
        if (invoice.Status is not (InvoiceStatus.Draft or InvoiceStatus.Cancelled))
            return Result.Failure("Yalnız taslak ya da iptal edilmiş fatura silinebilir.");
        // An invoice with an e-invoice UUID is blocked unless force is set or
        // IsImportedFromGartevia returns true for its UUID and notes.
        if (!force && !string.IsNullOrEmpty(invoice.EInvoiceUUID) && !IsImportedFromGartevia(invoice.EInvoiceUUID, invoice.Notes))
            return Result.Failure("e-Faturası gönderilmiş fatura silinemez (yalnız admin).");
        if (!force && invoice.IsAccounted)
            return Result.Failure("Muhasebeleştirilmiş fatura silinemez.");

        // Lines are removed explicitly together with the header, and both deletions go out in the
        // one SaveChangesAsync call.
        _context.Set<SalesInvoiceDetail>().RemoveRange(invoice.Details);
        _context.Set<SalesInvoice>().Remove(invoice);
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    /// <summary>Müşterinin fatura adresi: önce fatura adresi işaretli, sonra varsayılan, sonra ilk adres.</summary>
    private async Task<int?> ResolveBillingAddressIdAsync(int customerId, CancellationToken ct)
        => await _context.Set<Address>()
            .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && a.IsActive && !a.IsDeleted)
            .OrderByDescending(a => a.IsBillingAddress).ThenByDescending(a => a.IsDefault).ThenBy(a => a.Id)
            .Select(a => (int?)a.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>İrsaliye numarasını fatura notunun başına "İrsaliye No: ..." olarak ekler (zaten yoksa).</summary>
    private static string? PrependDispatchRefNote(string? notes, string? dispatchNumber)
    {
        // A blank dispatch number returns the notes unchanged, including null.
        if (string.IsNullOrWhiteSpace(dispatchNumber)) return notes;
        var satir = "İrsaliye No: " + dispatchNumber.Trim();
        // The Contains check means a repeated call with the same number adds the line only once.
        // Example: notes "Acil" with number " 123 " give "İrsaliye No: 123\nAcil".
        if (notes?.Contains(satir) == true) return notes;
        return string.IsNullOrWhiteSpace(notes) ? satir : satir + "\n" + notes;
    }

    /// <summary>
    /// BillingAddress is included three times because each Include/ThenInclude chain loads one
    /// path, and City, District and Country are each needed.
    /// </summary>
    private IQueryable<SalesInvoice> FaturaSorgusu() => _context.Set<SalesInvoice>()
        .Include(i => i.Customer)
        .Include(i => i.SalesOrder)
        .Include(i => i.DeliveryNote)
        .Include(i => i.Currency)
        .Include(i => i.PaymentTerm)
        .Include(i => i.BillingAddress).ThenInclude(a => a!.City)
        .Include(i => i.BillingAddress).ThenInclude(a => a!.District)
        .Include(i => i.BillingAddress).ThenInclude(a => a!.Country)
        .Include(i => i.Details).ThenInclude(d => d.Product)
        .Include(i => i.Details).ThenInclude(d => d.Unit);
}
