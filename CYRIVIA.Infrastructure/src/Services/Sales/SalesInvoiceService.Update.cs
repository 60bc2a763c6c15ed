/*
 * Rewrites a draft sales invoice from a create-style payload inside one database transaction. The
 * invoice is loaded with its lines. It is rejected if it already has an e-invoice UUID or is not a
 * draft. Payload lines are filtered and checked against the open quantity of any delivery-note
 * line they point to. Header fields are then copied, and the invoice number may be reissued on a
 * scenario switch. All lines are dropped and rebuilt, and header totals are recomputed from them
 * before saving and committing; any exception rolls back and becomes a failure result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Every rejection comes back as a failure Result rather than an exception, so callers must
    /// inspect the Result; on success the saved invoice is re-read and returned as a DTO.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> UpdateInvoiceAsync(int id, CreateSalesInvoiceDto dto, CancellationToken cancellationToken = default)
    {
        // Early returns inside the try leave without committing, and the await using then disposes
        // the uncommitted transaction.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // Lines are included because the rebuild below removes the loaded ones.
            var invoice = await _context.SalesInvoices
                .Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.Id == id, cancellationToken);

            if (invoice == null)
                return Result<SalesInvoiceDto>.Failure($"Fatura bulunamadı. ID: {id}");

            // GIB'e gonderilmis faturalar degistirilemez
            if (!string.IsNullOrEmpty(invoice.EInvoiceUUID))
                return Result<SalesInvoiceDto>.Failure("e-Faturası gönderilmiş fatura düzenlenemez.");

            // Kesilmis (nihai) faturalar duzenlenmez: once iptal edilip taslaktan devam edilmeli.
            if (invoice.Status != Domain.Enums.InvoiceStatus.Draft)
                return Result<SalesInvoiceDto>.Failure("Yalnızca taslak faturalar düzenlenebilir. Kesilmiş faturayı düzenlemek için önce iptal edin.");

            // Irsaliyeli satirlarda acik miktar asimi onlemi (siparis-irsaliye-fatura zinciri).
            var validDetails = (dto.Details ?? new List<CreateSalesInvoiceDetailDto>())
                .Where(d => d.ProductId > 0 && d.Quantity > 0)
                .ToList();
            // Lines with no product or a zero or negative quantity are dropped silently, so a
            // payload made only of such lines fails here.
            if (validDetails.Count == 0)
                return Result<SalesInvoiceDto>.Failure("Faturada en az bir geçerli kalem olmalıdır.");

            // Lines that point to the same delivery-note line are summed first. For example, lines
            // of 3 and 4 give 7, which fails if that line's open quantity is 6.5. If the
            // delivery-note line is not found, the check is skipped, and the 0.0001 margin absorbs
            // decimal rounding.
            foreach (var grp in validDetails.Where(d => d.DeliveryNoteDetailId.HasValue).GroupBy(d => d.DeliveryNoteDetailId!.Value))
            {
                var requested = grp.Sum(d => d.Quantity);
                var dnd = await _context.Set<Domain.Entities.Sales.DeliveryNoteDetail>()
                    .FirstOrDefaultAsync(x => x.Id == grp.Key, cancellationToken);
                if (dnd != null && requested > dnd.OpenToInvoice + 0.0001m)
                    return Result<SalesInvoiceDto>.Failure($"İrsaliye satırı için faturalanabilir açık miktar aşıldı (istenen {requested:0.##}, açık {dnd.OpenToInvoice:0.##}).");
            }

            // Header (gövde alanları)
            if (dto.InvoiceDate != default) invoice.InvoiceDate = dto.InvoiceDate;
            // Like the invoice date, a default due date keeps the stored value. Discount percent
            // and notes below are overwritten even when the payload leaves them empty.
            if (dto.DueDate != default) invoice.DueDate = dto.DueDate;
            invoice.DiscountPercent = dto.DiscountPercent;
            invoice.Notes = dto.Notes;
            if (dto.CurrencyId > 0) invoice.CurrencyId = dto.CurrencyId;
            // A zero or negative rate is stored as 1.
            invoice.ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1;
            if (!string.IsNullOrEmpty(dto.InvoiceTypeCode)) invoice.InvoiceTypeCode = dto.InvoiceTypeCode;
            // The type code here is the possibly updated one, so switching to a non-withholding
            // type clears the stored withholding code and rate.
            var isTevkifat = SpecialInvoiceTypes.IsTevkifat(invoice.InvoiceTypeCode);
            invoice.WithholdingTaxCode = isTevkifat ? dto.WithholdingTaxCode : null;
            invoice.WithholdingTaxRate = isTevkifat ? dto.WithholdingTaxRate : null;
            invoice.ExportIncoterm = dto.ExportIncoterm;
            invoice.ExportOrigin = dto.ExportOrigin;
            invoice.ExportPaymentMethod = dto.ExportPaymentMethod;
            invoice.ExportBankAccountId = dto.ExportBankAccountId;
            invoice.ExportPackageKap = dto.ExportPackageKap;
            invoice.ExportPackageKoli = dto.ExportPackageKoli;
            invoice.ExportGrossWeight = dto.ExportGrossWeight;
            invoice.ExportNetWeight = dto.ExportNetWeight;
            invoice.ExportFreightAmount = dto.ExportFreightAmount;
            invoice.ExportTransportMode = dto.ExportTransportMode;
            var oldScenario = invoice.EInvoiceScenario;
            // The payload value is cast straight to the enum without a range check.
            var newScenario = (Domain.Entities.MDM.EInvoiceScenario)dto.EInvoiceScenario;
            invoice.EInvoiceScenario = newScenario;
            // E-Arsiv <-> E-Fatura senaryo gecisinde cakismayi onlemek icin fatura numarasini yeni seri ile yeniden uret
            // (eski senaryoya ait GIB numarasinin yeni senaryoda tekrari kullanilmaz). Faturada numara zaten var olsa da
            // senaryo degistiginde yeniden verilir.
            if (oldScenario != newScenario && (oldScenario == Domain.Entities.MDM.EInvoiceScenario.EArchive || newScenario == Domain.Entities.MDM.EInvoiceScenario.EArchive))
            {
                // If numbering fails or returns a blank string, the current number is kept.
                var num = await GenerateInvoiceNumberAsync(newScenario == Domain.Entities.MDM.EInvoiceScenario.EArchive, cancellationToken);
                if (num.IsSuccess && !string.IsNullOrWhiteSpace(num.Data))
                    invoice.InvoiceNumber = num.Data!;
            }

            // Detay sync: sil/ekle (KDV satırda oran+tutar; fatura toplamı satırların toplamı)
            _context.SalesInvoiceDetails.RemoveRange(invoice.Details);
            // Clearing the tracked collection after marking the old lines for deletion keeps them
            // out of the sums below.
            invoice.Details.Clear();
            // Line numbers restart at 1 and follow the filtered payload order, not any stored
            // numbering.
            int ln = 1;
            foreach (var item in validDetails)
            {
                // A missing or non-positive TaxId is looked up from the line's tax rate.
                var line = new Domain.Entities.Sales.SalesInvoiceDetail
                {
                    LineNumber = ln++,
                    SalesOrderDetailId = item.SalesOrderDetailId,
                    DeliveryNoteDetailId = item.DeliveryNoteDetailId,
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    CaseQuantity = item.CaseQuantity,
                    UnitsPerCase = item.UnitsPerCase,
                    PackageDefinitionId = item.PackageDefinitionId,
                    UnitId = item.UnitId,
                    UnitPrice = item.UnitPrice,
                    DiscountPercent = item.DiscountPercent,
                    TaxId = item.TaxId > 0 ? item.TaxId : await ResolveTaxIdAsync(item.TaxRate, cancellationToken),
                    TaxRate = item.TaxRate,
                    Notes = item.Notes,
                    InventoryLotId = item.InventoryLotId,
                    LotNumber = item.LotNumber,
                    ExpiryDate = item.ExpiryDate
                };
                // Quantity 4 at 12.5 with 20% gives a discount of 10, a line total of 40, and at
                // an 8% rate a tax of 3.2.
                line.DiscountAmount = line.Quantity * line.UnitPrice * line.DiscountPercent / 100;
                line.LineTotal = (line.Quantity * line.UnitPrice) - line.DiscountAmount;
                line.TaxAmount = line.LineTotal * line.TaxRate / 100;
                invoice.Details.Add(line);
            }

            // The subtotal is gross quantity times price, before line or header discounts.
            invoice.Subtotal = invoice.Details.Sum(d => d.Quantity * d.UnitPrice);
            // The header percentage is taken on the line totals after line discounts, and the line
            // tax is reduced by the same percentage. With header 0% and the example line, the
            // result is discount 5, tax 9, total 50 - 5 + 9 = 54.
            invoice.DiscountAmount = (invoice.Details.Sum(d => d.LineTotal) * invoice.DiscountPercent / 100) + invoice.Details.Sum(d => d.DiscountAmount);
            // With line totals of 100, line discounts of 10 and line tax of 20, a 10% header gives
            // a discount of 100 × 10 / 100 + 10 = 20. Tax is 20 × 90 / 100 = 18, and the total is
            // 110 − 20 + 18 = 108.
            invoice.TaxAmount = invoice.Details.Sum(d => d.TaxAmount) * (100 - invoice.DiscountPercent) / 100;
            invoice.TotalAmount = invoice.Subtotal - invoice.DiscountAmount + invoice.TaxAmount;

            // Line deletions, new lines and header changes are written in one save before the
            // commit.
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // The invoice is re-read so the returned DTO reflects the stored state.
            return await GetInvoiceByIdAsync(invoice.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller.
            await transaction.RollbackAsync(cancellationToken);
            return Result<SalesInvoiceDto>.Failure($"Fatura güncellenirken hata oluştu: {ex.Message}");
        }
    }
}
