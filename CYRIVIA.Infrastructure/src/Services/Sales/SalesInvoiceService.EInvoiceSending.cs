/*
 * Sends a sales invoice as an e-invoice, clears and resends it, or links it to an e-invoice the
 * provider already holds by searching the provider's lists. GenerateEInvoiceAsync loads the
 * invoice with its customer, address, currency and lines and runs scenario and type checks. It
 * then either posts a DTO through _eInvoiceService or, when that service is absent or the default
 * integrator setting turns sending off, marks the invoice sent locally. On success both paths add
 * an EInvoice record, an EDocumentLog entry and an audit entry through the shared _context and
 * save once. ResendEInvoiceAsync first clears the UUID fields, because GenerateEInvoiceAsync
 * refuses any invoice that already has a UUID.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış Faturası Service - e-Fatura Entegrasyonlu
/// </summary>
public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// e-Fatura gönder (İlk defa)
    /// </summary>
    public async Task<Result> GenerateEInvoiceAsync(
        int invoiceId,
        CancellationToken cancellationToken = default)
    {
        // Any exception, including one from the queries or from SaveChangesAsync, is returned as a
        // failed Result carrying its message instead of being thrown.
        try
        {
            // BuildInvoiceDto and the export checks read the address country, the currency and
            // each line's product and unit, so all of these are loaded here. BillingAddress is
            // included once for each nested navigation.
            var invoice = await _context.SalesInvoices
                .Include(i => i.Customer)
                .Include(i => i.BillingAddress)
                    .ThenInclude(a => a.City)
                .Include(i => i.BillingAddress)
                    .ThenInclude(a => a.District)
                .Include(i => i.BillingAddress)
                    .ThenInclude(a => a.Country)
                .Include(i => i.Currency)
                .Include(i => i.SalesOrder)
                .Include(i => i.Details)
                    .ThenInclude(d => d.Product)
                .Include(i => i.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken);

            if (invoice == null)
            {
                return Result.Failure($"Fatura bulunamadı. ID: {invoiceId}");
            }

            // Taslak veya iptal edilmiş faturalar için e-Fatura oluşturulamaz
            if (invoice.Status == Domain.Enums.InvoiceStatus.Draft ||
                invoice.Status == Domain.Enums.InvoiceStatus.Cancelled)
            {
                return Result.Failure("Taslak veya iptal edilmiş faturalar için e-Fatura oluşturulamaz.");
            }

            // A non-empty UUID means the invoice was already sent or linked, since
            // FindAndLinkEInvoiceUUIDAsync also sets it. ResendEInvoiceAsync clears this field to
            // get past the guard.
            if (!string.IsNullOrEmpty(invoice.EInvoiceUUID))
            {
                return Result.Failure("Bu fatura için zaten e-Fatura gönderilmiş!");
            }

            // Local UUID oluştur
            var uuid = Guid.NewGuid().ToString();

            // An invoice with no currency counts as TRY, so the export exchange-rate check below
            // does not apply to it.
            var currencyCode = invoice.Currency?.CurrencyCode ?? "TRY";

            // İhracat ön-teslim doğrulama — kur, KDV ve müşteri ülkesi kontrol edilir.
            if (invoice.EInvoiceScenario == Domain.Entities.MDM.EInvoiceScenario.Export)
            {
                // A TRY invoice needs no rate, but a foreign-currency export with a rate of exactly 1
                // or of zero or less is treated as having no rate, e.g. a USD invoice left at the default 1.
                if (!string.Equals(currencyCode, "TRY", StringComparison.OrdinalIgnoreCase)
                    && (invoice.ExchangeRate <= 0m || invoice.ExchangeRate == 1m))
                {
                    return Result.Failure(
                        "İhracat faturasında döviz kuru zorunludur — faturayı düzenleyip 'Kur Getir' ile kur ekleyin.");
                }

                // A non-zero header tax rejects the invoice. So does any single line with a
                // positive tax amount or rate, for example one line at 18% among lines at 0%.
                if (invoice.TaxAmount > 0m
                    || invoice.Details.Any(d => d.TaxAmount > 0m || d.TaxRate > 0m))
                {
                    return Result.Failure(
                        "İhracat faturasında KDV %0 olmalıdır (istisna 301 — 11/1-a Mal ihracatı). Kalemlerin KDV oranını %0 yapın.");
                }

                // A "TR" country code fails here. A missing country passes this comparison,
                // because null never equals "TR", and is caught by the next check.
                if (string.Equals(invoice.BillingAddress?.Country?.CountryCode, "TR",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Result.Failure(
                        "İhracat faturasında müşteri adresinin ülkesi Türkiye olamaz — cari kartındaki adres ülkesini düzeltin.");
                }

                if (invoice.BillingAddress?.Country == null)
                {
                    return Result.Failure(
                        "İhracat faturasında müşteri adresinin ülkesi tanımlı olmalıdır — cari kartındaki adrese ülke seçin.");
                }
            }

            // The comparison ignores case. A return invoice that has an original number falls
            // through to the else-if, so the export type-conflict check runs for every invoice not
            // rejected here.
            if (string.Equals(invoice.InvoiceTypeCode, "IADE", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(invoice.OriginalInvoiceNumber))
            {
                return Result.Failure(
                    "İade faturasında iade edilen ORİJİNAL fatura numarası zorunludur — faturayı düzenleyip orijinal fatura bilgisini girin.");
            }
            else if (invoice.EInvoiceScenario == Domain.Entities.MDM.EInvoiceScenario.Export)
            {
                // İhracat senaryosu ile İhraç Kayıtlı/Tevkifat fatura tipi birlikte kullanılamaz.
                if (SpecialInvoiceTypes.IsIhracKayitli(invoice.InvoiceTypeCode)
                    || SpecialInvoiceTypes.IsTevkifat(invoice.InvoiceTypeCode))
                {
                    return Result.Failure(
                        "İhracat senaryosu ile İhraç Kayıtlı/Tevkifat fatura tipi birlikte kullanılamaz. İhraç kayıtlı satış YURT İÇİ teslimdir (alıcı Türk ihracatçı) — e-Fatura senaryosunu Ticari/Temel olarak seçin; gerçek ihracat için fatura tipini SATIS bırakın.");
                }
            }

            // Tevkifatlı faturada tevkifat kodu ve oranı zorunlu
            if (SpecialInvoiceTypes.IsTevkifat(invoice.InvoiceTypeCode))
            {
                // A null rate becomes 0 through GetValueOrDefault and is rejected, the same as a
                // zero or negative rate.
                if (string.IsNullOrWhiteSpace(invoice.WithholdingTaxCode)
                    || invoice.WithholdingTaxRate.GetValueOrDefault() <= 0m)
                {
                    return Result.Failure(
                        "Tevkifatlı faturada tevkifat kodu ve oranı zorunludur — faturayı düzenleyip seçin.");
                }
            }

            // Müşteri bilgileri — direkt Customer'dan al
            var partnerVkn = invoice.Customer?.TaxNumber ?? "";
            // A missing customer yields an empty tax number and name rather than a failure. These
            // values go into the EInvoice record and the audit text.
            var customerName = invoice.Customer?.CompanyName ?? "";

            // e-Fatura kaydı oluştur (lokal)
            var eInvoice = new EInvoice
            {
                UUID = uuid,
                InvoiceNumber = invoice.InvoiceNumber,
                Type = invoice.InvoiceTypeCode == "IADE" ? EInvoiceType.Return : EInvoiceType.Sales,
                Status = EInvoiceStatus.Draft,
                Direction = EInvoiceDirection.Outgoing,
                InvoiceDate = invoice.InvoiceDate,
                SubTotal = invoice.Subtotal,
                TaxTotal = invoice.TaxAmount,
                GrandTotal = invoice.TotalAmount,
                CurrencyCode = currencyCode,
                InvoiceId = invoice.Id,
                PartnerVKN = partnerVkn,
                PartnerName = customerName
            };

            // Varsayılan entegratör ayarı entegratöre gönderimi kapatmışsa lokal (test) kayıt yapılır.
            var integratorSettings = await _context.IntegratorSettings
                .FirstOrDefaultAsync(s => s.IsDefault, cancellationToken);
            // When the service is absent, the local test path is taken whatever the settings say.
            // When no default settings row exists, the invoice is sent. Only a default row with
            // SendToIntegrator false turns sending off while the service is present.
            var sendToIntegrator = _eInvoiceService != null && (integratorSettings == null || integratorSettings.SendToIntegrator);

            if (sendToIntegrator)
            {
                // The locally generated uuid goes into the DTO, but the provider's reply may carry
                // its own UUID.
                var invoiceDto = BuildInvoiceDto(invoice, uuid, currencyCode);
                var sendResult = await _eInvoiceService.SendInvoiceDtoAsync(invoiceDto, cancellationToken);

                if (sendResult.IsSuccess && sendResult.Data != null)
                {
                    eInvoice.Status = EInvoiceStatus.Sent;
                    eInvoice.SendDate = DateTime.Now;
                    eInvoice.GIBEnvelopeId = sendResult.Data.EnvelopeId;
                    // The UUID returned by the provider wins on the invoice, with the local one as
                    // fallback. The EInvoice record and the log keep the local uuid.
                    invoice.EInvoiceUUID = sendResult.Data.Uuid ?? uuid;
                    invoice.EInvoiceSentDate = DateTime.Now;
                    invoice.EInvoiceStatus = "Gönderildi";

                    var log = new EDocumentLog
                    {
                        DocumentType = "EInvoice",
                        DocumentId = invoice.Id,
                        UUID = uuid,
                        Action = EDocumentAction.Send,
                        IsSuccess = true
                    };
                    _context.EDocumentLogs.Add(log);
                }
                else
                {
                    // On failure the EInvoice record is never added and the invoice UUID stays
                    // empty, so a later call to GenerateEInvoiceAsync can try again.
                    eInvoice.Status = EInvoiceStatus.Draft;

                    var log = new EDocumentLog
                    {
                        DocumentType = "EInvoice",
                        DocumentId = invoice.Id,
                        UUID = uuid,
                        Action = EDocumentAction.Send,
                        IsSuccess = false,
                        ErrorMessage = sendResult.Message ?? sendResult.Data?.ErrorMessage
                    };
                    _context.EDocumentLogs.Add(log);
                    // The save happens here because the return below skips the final save, so the
                    // failed log entry is persisted on its own.
                    await _context.SaveChangesAsync(cancellationToken);

                    // The Result message is preferred, and the DTO's own error message is used
                    // only when that message is null.
                    return Result.Failure("e-Fatura gönderilemedi: " + (sendResult.Message ?? sendResult.Data?.ErrorMessage));
                }
            }
            else
            {
                // Pasif/test entegrasyon — entegratöre gönderilmez, lokal olarak gönderildi işaretlenir.
                eInvoice.Status = EInvoiceStatus.Sent;
                eInvoice.SendDate = DateTime.Now;
                // The test path stores the local uuid, so GenerateEInvoiceAsync refuses this
                // invoice afterwards until ResendEInvoiceAsync clears it.
                invoice.EInvoiceUUID = uuid;
                invoice.EInvoiceSentDate = DateTime.Now;
                invoice.EInvoiceStatus = "Gönderildi (Test)";

                _context.EDocumentLogs.Add(new EDocumentLog
                {
                    DocumentType = "EInvoice",
                    DocumentId = invoice.Id,
                    UUID = uuid,
                    Action = EDocumentAction.Send,
                    IsSuccess = true,
                    ErrorMessage = "Pasif/test modu: entegratöre gönderilmedi"
                });
            }

            _context.EInvoices.Add(eInvoice);
            // The audit entry is logged at WARN for real sends and INFO for test sends. Its text
            // appends the customer and the total formatted as N2 with the currency, e.g. 1234.5 in
            // USD becomes "1,234.50 USD" under a culture using those separators.
            _context.Denetle("Satis", "Send", "SalesInvoice", invoice.Id,
                (sendToIntegrator
                    ? $"e-Fatura entegratöre gönderildi: {invoice.InvoiceNumber}"
                    : $"e-Fatura gönderildi (pasif/test modu, entegratöre iletilmedi): {invoice.InvoiceNumber}")
                + $" ({customerName}, {invoice.TotalAmount:N2} {currencyCode})",
                invoice.InvoiceNumber, sendToIntegrator ? "WARN" : "INFO");
            // This one save commits the EInvoice record, the log entry, the invoice field changes
            // and the audit entry together.
            await _context.SaveChangesAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"e-Fatura oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// e-Fatura bilgilerini temizleyip faturayı yeniden gönderir.
    /// </summary>
    public async Task<Result> ResendEInvoiceAsync(
        int invoiceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // FindAsync loads only the invoice row, which is all that is needed to clear the
            // fields.
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
            if (invoice == null)
                return Result.Failure("Fatura bulunamadı.");

            invoice.EInvoiceUUID = null;
            invoice.EInvoiceSentDate = null;
            invoice.EInvoiceStatus = null;

            // The cleared fields are saved before regenerating, so if generation then fails, the
            // invoice stays in the database without a UUID, sent date or status.
            await _context.SaveChangesAsync(cancellationToken);

            // The nested call catches its own exceptions, so its failures come back with its own
            // messages rather than this method's prefix.
            return await GenerateEInvoiceAsync(invoiceId, cancellationToken);
        }
        catch (Exception ex)
        {
            return Result.Failure($"e-Fatura yeniden gönderilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Faturayı Gartevia outbox/inbox listesinde fatura numarasıyla arar ve EInvoiceUUID'sini linkler.
    /// İade faturası önce INBOX'ta, diğer faturalar önce OUTBOX'ta aranır; bulunamazsa diğer listeye bakılır.
    /// </summary>
    public async Task<Result<string>> FindAndLinkEInvoiceUUIDAsync(
        int invoiceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
            if (invoice == null)
                return Result<string>.Failure("Fatura bulunamadı.");

            // An invoice that is already linked returns its stored UUID without contacting the
            // service.
            if (!string.IsNullOrEmpty(invoice.EInvoiceUUID))
                return Result<string>.Success(invoice.EInvoiceUUID);

            if (_eInvoiceService == null)
                return Result<string>.Failure("e-Fatura servisi yapılandırılmamış.");

            // The search window is seven days on either side of the invoice date, e.g. an invoice
            // dated the 15th searches the 8th through the 22nd.
            var startDate = invoice.InvoiceDate.AddDays(-7);
            var endDate = invoice.InvoiceDate.AddDays(7);
            // İade faturası (kodu IADE) → önce INBOX; normal → önce OUTBOX. Diğer listede de ara.
            var isReturn = invoice.InvoiceTypeCode == "IADE";
            // Only the first page, at offset 0 and up to 200 entries, is read from each list, so
            // later entries are never examined.
            const int pageSize = 200;
            EInvoiceSummary? match = null;
            var listsToTry = isReturn ? new[] { "inbox", "outbox" } : new[] { "outbox", "inbox" };
            foreach (var listKind in listsToTry)
            {
                var listResult = listKind == "inbox"
                    ? await _eInvoiceService.GetInboxInvoicesAsync(
                        startDate, endDate, 0, pageSize, cancellationToken)
                    : await _eInvoiceService.GetOutboxInvoicesAsync(
                        startDate, endDate, 0, pageSize, null, cancellationToken);
                // A failed or empty list call moves on to the next list instead of failing the
                // whole search.
                if (!listResult.IsSuccess || listResult.Data == null) continue;
                // An exact, case-insensitive number match is tried first.
                match = listResult.Data.FirstOrDefault(i =>
                    !string.IsNullOrEmpty(i.InvoiceNumber) &&
                    i.InvoiceNumber.Equals(invoice.InvoiceNumber, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    // As a fallback, leading zeros are trimmed and compared with the 9-digit
                    // sequence that ends a GİB number, also without leading zeros, so "000123"
                    // matches "ABC2024000000123" but not "ABC2024000001123"; it is used only when
                    // exactly one entry matches that way.
                    var invoiceNum = invoice.InvoiceNumber.TrimStart('0');
                    var containing = listResult.Data.Where(i =>
                        !string.IsNullOrEmpty(i.InvoiceNumber) && i.InvoiceNumber.Length >= 9 &&
                        i.InvoiceNumber[^9..].TrimStart('0') == invoiceNum).ToList();
                    match = containing.Count == 1 ? containing[0] : null;
                }
                // A match without a Uuid does not stop the loop, and the next list's result
                // replaces it.
                if (match?.Uuid != null) break;
            }

            if (match?.Uuid == null)
            {
                return Result<string>.Failure($"Gartevia'ta '{invoice.InvoiceNumber}' numaralı fatura bulunamadı (inbox + outbox arandı).");
            }

            // The found UUID is stored as is. EInvoiceStatus then holds the document-kind label
            // rather than a sending status.
            invoice.EInvoiceUUID = match.Uuid;
            var uuidKindLabel = match.IsEArchive ? "e-Arşiv" : "e-Fatura";
            invoice.EInvoiceStatus = uuidKindLabel;

            await _context.SaveChangesAsync(cancellationToken);
            return Result<string>.Success(match.Uuid);
        }
        catch (Exception ex)
        {
            // Exceptions from the list calls, the number comparisons or the save are all returned
            // here as a failed result with their message.
            return Result<string>.Failure($"UUID arama hatası: {ex.Message}");
        }
    }
}
