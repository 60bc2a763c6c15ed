/*
 * Creates a sales invoice and its lines in one database transaction, as one part of the partial
 * SalesInvoiceService. It draws a new invoice number and builds a Draft, Unpaid header from the
 * DTO, using resolver helpers to fill in a missing billing address and missing line tax ids. It
 * then checks that lines tied to delivery-note rows stay within each row's open-to-invoice
 * quantity. Line and header amounts are computed in memory and saved with one SaveChanges, and the
 * transaction is committed. The stored invoice is then read back through GetInvoiceByIdAsync, and
 * every returned or thrown failure comes back as a failed Result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class SalesInvoiceService : ISalesInvoiceService
    {
        /// <summary>
        /// On success the result is whatever GetInvoiceByIdAsync returns for the new id; numbering,
        /// quantity-check and thrown errors all become failed Results with a message.
        /// </summary>
        public async Task<Result<SalesInvoiceDto>> CreateInvoiceAsync(CreateSalesInvoiceDto dto,
            CancellationToken cancellationToken = default)
        {
            // Atomic invoice+detail wrapper — bir exception durumunda tek bütün aktarım rollback olur.
            await using var tx = await _context.Database.BeginTransactionAsync(cancellationToken);
            // Early returns inside this block leave the transaction uncommitted, so disposing it
            // at the end of the method rolls back anything done under it.
            try
            {
                // 1) Sistem-generated invoice number
                var numberResult = await GenerateInvoiceNumberAsync(dto.EInvoiceScenario == 3, cancellationToken);
                if (!numberResult.IsSuccess)
                    return Result<SalesInvoiceDto>.Failure(numberResult.ErrorMessage!);

                // 2) Header
                var invoice = new SalesInvoice
                {
                    InvoiceNumber = numberResult.Data!,
                    InvoiceDate = dto.InvoiceDate,
                    DueDate = dto.DueDate,
                    SalesOrderId = dto.SalesOrderId,
                    CustomerId = dto.CustomerId,
                    DeliveryNoteId = dto.DeliveryNoteId,
                    DeliveryNoteIds = (dto.DeliveryNoteIds != null && dto.DeliveryNoteIds.Count > 0)
                        ? string.Join(",", dto.DeliveryNoteIds) : null,
                    // E-Fatura adres eşleştirme: DTO'dan gelmezse sistem resolve eder.
                    BillingAddressId = dto.BillingAddressId > 0
                        ? dto.BillingAddressId
                        : await ResolveBillingAddressIdAsync(dto.CustomerId, cancellationToken),
                    CurrencyId = dto.CurrencyId,
                    ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1,
                    PaymentTermId = dto.PaymentTermId,
                    InvoiceTypeCode = dto.InvoiceTypeCode ?? "SATIS",
                    WithholdingTaxCode = dto.WithholdingTaxCode,
                    WithholdingTaxRate = dto.WithholdingTaxRate,
                    EInvoiceScenario = (CYRIVIA.Domain.Entities.MDM.EInvoiceScenario)dto.EInvoiceScenario,
                    DispatchDate = dto.DispatchDate,
                    DispatchNumber = dto.DispatchNumber,
                    DiscountPercent = dto.DiscountPercent,
                    Notes = PrependDispatchRefNote(dto.Notes, dto.DispatchNumber),
                    // İade faturası kaynak alanları.
                    OriginalInvoiceNumber = dto.OriginalInvoiceNumber,
                    OriginalInvoiceDate = dto.OriginalInvoiceDate,
                    ExportIncoterm = dto.ExportIncoterm,
                    ExportOrigin = dto.ExportOrigin,
                    ExportPaymentMethod = dto.ExportPaymentMethod,
                    ExportBankAccountId = dto.ExportBankAccountId,
                    ExportPackageKap = dto.ExportPackageKap,
                    ExportPackageKoli = dto.ExportPackageKoli,
                    ExportGrossWeight = dto.ExportGrossWeight,
                    ExportNetWeight = dto.ExportNetWeight,
                    ExportFreightAmount = dto.ExportFreightAmount,
                    ExportTransportMode = dto.ExportTransportMode,
                    Status = InvoiceStatus.Draft,
                    PaymentStatus = PaymentStatus.Unpaid,
                    CreatedBy = dto.CreatedBy
                };

                // 3) Toplam-irsaliye fatura kontrolü — irsaliye satırı için istenen toplam fatura miktarı açık miktardan fazla olamaz.
                var irsGroups = dto.Details
                    .Where(d => d.DeliveryNoteDetailId.HasValue)
                    .GroupBy(d => d.DeliveryNoteDetailId!.Value);
                // Only lines carrying a delivery-note detail id are checked, and lines sharing one
                // id are summed: two lines of 3 and 4 against an open quantity of 7 pass, while
                // one line of 8 fails.
                foreach (var grp in irsGroups)
                {
                    var qSum = grp.Sum(d => d.Quantity);
                    var irsDet = await _context.Set<DeliveryNoteDetail>()
                        .FirstOrDefaultAsync(x => x.Id == grp.Key, cancellationToken);
                    // A delivery-note row that is not found is not checked at all. The 0.0001
                    // tolerance absorbs decimal rounding: with 7 open, 7.00005 passes and 7.0002
                    // fails.
                    if (irsDet != null && qSum > irsDet.OpenToInvoice + 0.0001m)
                    {
                        return Result<SalesInvoiceDto>.Failure(
                            $"İrsaliye satırı için faturalanabilir açık miktar aşıldı (istenen {qSum:0.##}, açık {irsDet.OpenToInvoice:0.##}).");
                    }
                }
                // Line numbers follow the order of dto.Details, starting at 1.
                int lineNum = 1;
                foreach (var d in dto.Details)
                {
                    // A tax id of zero or less is resolved from the line's tax rate, while TaxRate
                    // is always copied from the DTO and alone drives the tax amount.
                    var detail = new SalesInvoiceDetail
                    {
                        LineNumber = lineNum++,
                        SalesOrderDetailId = d.SalesOrderDetailId,
                        DeliveryNoteDetailId = d.DeliveryNoteDetailId,
                        ProductId = d.ProductId,
                        Quantity = d.Quantity,
                        // Çoklu-birim paket kırılımı.
                        CaseQuantity = d.CaseQuantity,
                        UnitsPerCase = d.UnitsPerCase,
                        PackageDefinitionId = d.PackageDefinitionId,
                        UnitId = d.UnitId,
                        UnitPrice = d.UnitPrice,
                        DiscountPercent = d.DiscountPercent,
                        TaxId = d.TaxId > 0 ? d.TaxId : await ResolveTaxIdAsync(d.TaxRate, cancellationToken),
                        TaxRate = d.TaxRate,
                        Notes = d.Notes,
                        // Lot / Seri bilgisi.
                        InventoryLotId = d.InventoryLotId,
                        LotNumber = d.LotNumber,
                        ExpiryDate = d.ExpiryDate
                    };
                    // For quantity 10, price 100 and a 5% discount, DiscountAmount is 50 and
                    // LineTotal is 950; at 20% tax, TaxAmount is 190, because tax is taken on the
                    // discounted total.
                    detail.DiscountAmount = detail.Quantity * detail.UnitPrice * detail.DiscountPercent / 100;
                    detail.LineTotal = (detail.Quantity * detail.UnitPrice) - detail.DiscountAmount;
                    detail.TaxAmount = detail.LineTotal * (detail.TaxRate) / 100;
                    invoice.Details.Add(detail);
                }

                // Subtotal is the gross amount before any discount, so TotalAmount subtracts both
                // kinds of discount exactly once.
                invoice.Subtotal = invoice.Details.Sum(d => d.Quantity * d.UnitPrice);
                // The header discount applies to the line totals after line discounts, and the line
                // discounts are then added. With subtotal 1000, header 10% and line discounts 50,
                // DiscountAmount is 95 + 50 = 145.
                invoice.DiscountAmount = (invoice.Details.Sum(d => d.LineTotal) * invoice.DiscountPercent / 100)
                                       + invoice.Details.Sum(d => d.DiscountAmount);
                // The line tax is reduced by the same header percentage.
                invoice.TaxAmount = invoice.Details.Sum(d => d.TaxAmount) * (100 - invoice.DiscountPercent) / 100;
                // In the example above, tax becomes 190 × 90 / 100 = 171, and TotalAmount = 1000 −
                // 145 + 171 = 1026.
                invoice.TotalAmount = invoice.Subtotal - invoice.DiscountAmount + invoice.TaxAmount;

                _context.SalesInvoices.Add(invoice);
                // This single save inserts the header and all its lines; the invoice Id is set
                // only after it.
                await _context.SaveChangesAsync(cancellationToken);
                // The commit runs only after the save succeeds, so the reload below reads
                // committed data.
                await tx.CommitAsync(cancellationToken);

                // 5) Kaydedilen faturayı ID ile detayıyla dön
                return await GetInvoiceByIdAsync(invoice.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                // Detaching all tracked entities stops the unsaved invoice and its lines from
                // being inserted by a later SaveChanges on this same context.
                _context.ChangeTracker.Clear();
                // Only the exception message reaches the caller, inside the failure text.
                return Result<SalesInvoiceDto>.Failure($"Fatura oluşturulurken hata oluştu: {ex.Message}");
            }
        }
    }
}
