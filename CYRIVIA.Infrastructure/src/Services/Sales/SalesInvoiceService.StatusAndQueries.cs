/*
 * Reads and refreshes the e-invoice state of stored sales invoices, fetches their PDF or HTML
 * rendering, issues new invoice numbers, and answers overdue-invoice and customer-balance queries.
 * Each e-invoice method loads the invoice by primary key and requires a non-empty EInvoiceUUID. It
 * then asks _eInvoiceService on the outgoing side first and on the incoming side only after that.
 * Numbering tries code sequences in a fixed order and falls back to scanning the database for
 * "FAT-<year>-" numbers. Every public method catches exceptions and returns them as a failed
 * Result carrying the exception text, so callers see errors through Result rather than as thrown
 * exceptions.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış faturası servis implementasyonu
/// </summary>
public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Gümrük ve Ticaret Bakanlığı (VKN) taraf bilgisini sabit değerlerle oluşturur.
    /// </summary>
    private static Gartevia.Models.Invoice.PartyInfoDto CreateCustomsMinistryParty()
    {
        // Builds a fixed customs-authority party with a VKN identification, name, postal address
        // and tax scheme. No input affects it, so every call returns an equal, newly allocated
        // object graph that a caller can change without touching another caller's copy.
        return new Gartevia.Models.Invoice.PartyInfoDto
        {
            Party = new Gartevia.Models.Invoice.PartyDto
            {
                PartyIdentifications = new List<Gartevia.Models.Invoice.PartyIdentificationDto>
                {
                    new Gartevia.Models.Invoice.PartyIdentificationDto
                    {
                        Id = new Gartevia.Models.Invoice.IdentificationDto { Value = "1460415308", SchemeId = "VKN" }
                    }
                },
                PartyName = new Gartevia.Models.Invoice.PartyNameDto
                {
                    Name = "GÜMRÜK VE TİCARET BAKANLIĞI GÜMRÜKLER GENEL MÜDÜRLÜĞÜ - BİLGİ İŞLEM DAİRESİ BAŞKANLIĞI"
                },
                PostalAddress = new Gartevia.Models.Invoice.AddressDto
                {
                    StreetName = "Üniversiteler Mahallesi Dumlupınar Bulvarı",
                    BuildingNumber = "151",
                    CitySubdivisionName = "Çankaya",
                    CityName = "Ankara",
                    Country = new Gartevia.Models.Invoice.CountryDto { IdentificationCode = "TR", Name = "Türkiye" }
                },
                PartyTaxScheme = new Gartevia.Models.Invoice.PartyTaxSchemeDto
                {
                    TaxScheme = new Gartevia.Models.Invoice.TaxSchemeDto { Name = "Ulus" }
                }
            }
        };
    }

    /// <summary>
    /// İhracat teslimat tarafını (PARTYTYPE = EXPORT) müşteri adı ve adresiyle oluşturur.
    /// </summary>
    private static Gartevia.Models.Invoice.PartyDto BuildExportDeliveryParty(
        Domain.Entities.MDM.BusinessPartner? customer,
        Gartevia.Models.Invoice.AddressDto? customerAddress)
    {
        // Marks the delivery party with the PARTYTYPE scheme value "EXPORT" instead of a tax
        // number. A null customer gives an empty name. The address object is attached exactly as
        // passed, so a null address leaves PostalAddress null and a non-null one is the same
        // instance the caller holds.
        return new Gartevia.Models.Invoice.PartyDto
        {
            PartyIdentifications = new List<Gartevia.Models.Invoice.PartyIdentificationDto>
            {
                new Gartevia.Models.Invoice.PartyIdentificationDto
                {
                    Id = new Gartevia.Models.Invoice.IdentificationDto { Value = "EXPORT", SchemeId = "PARTYTYPE" }
                }
            },
            PartyName = new Gartevia.Models.Invoice.PartyNameDto { Name = customer?.CompanyName ?? "" },
            PostalAddress = customerAddress
        };
    }

    /// <summary>
    /// Returns a human-readable status text. As side effects it may rewrite EInvoiceStatus, and it
    /// adds one EDocumentLog row whenever a remote status query yields data. Without a configured
    /// _eInvoiceService it answers from stored fields only, printing "Bilinmiyor" when no status is
    /// stored.
    /// </summary>
    public async Task<Result<string>> CheckEInvoiceStatusAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        try
        {
            // FindAsync returns a tracked entity, which is what lets the later status assignments
            // be persisted by SaveChangesAsync.
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
            if (invoice == null)
            {
                return Result<string>.Failure("Fatura bulunamadı.");
            }

            if (string.IsNullOrEmpty(invoice.EInvoiceUUID))
            {
                return Result<string>.Failure("Bu fatura için e-Fatura gönderilmemiş.");
            }

            if (_eInvoiceService == null)
            {
                return Result<string>.Success($"Durum: {invoice.EInvoiceStatus ?? "Bilinmiyor"}\nUUID: {invoice.EInvoiceUUID}");
            }

            // The list search runs only while the stored status is neither of the two channel
            // labels, and its purpose is to set one of them.
            if (invoice.EInvoiceStatus != "e-Fatura" && invoice.EInvoiceStatus != "e-Arşiv")
            {
                try
                {
                    // The search window is the invoice date plus or minus seven days. A provider
                    // document dated ten days away from InvoiceDate therefore cannot be matched
                    // here.
                    var startDate = invoice.InvoiceDate.AddDays(-7);
                    var endDate = invoice.InvoiceDate.AddDays(7);

                    // Outbox is searched before inbox, and the loop breaks at the first UUID
                    // match. The inbox is listed only when the outbox call failed, returned null
                    // data, or did not contain the UUID.
                    foreach (var direction in new[] { "outbox", "inbox" })
                    {
                        Gartevia.ServiceResult<List<EInvoiceSummary>> listResult;
                        if (direction == "outbox")
                        {
                            listResult = await _eInvoiceService.GetOutboxInvoicesAsync(startDate, endDate, 0, 200, null, cancellationToken);
                        }
                        else
                        {
                            listResult = await _eInvoiceService.GetInboxInvoicesAsync(startDate, endDate, 0, 200, cancellationToken);
                        }

                        if (listResult.IsSuccess && listResult.Data != null)
                        {
                            // UUIDs are compared with ordinal, case-sensitive string equality, so
                            // a stored UUID that differs only in letter case does not match.
                            var found = listResult.Data.FirstOrDefault(i => i.Uuid == invoice.EInvoiceUUID);
                            if (found != null)
                            {
                                // A profile id containing "EARSIV" in any letter case gives
                                // "e-Arşiv". Any other value, including a null ProfileId, gives
                                // "e-Fatura". The label is saved immediately, before the status
                                // query below runs.
                                invoice.EInvoiceStatus = (found.ProfileId?.Contains("EARSIV", StringComparison.OrdinalIgnoreCase) ?? false) ? "e-Arşiv" : "e-Fatura";
                                await _context.SaveChangesAsync(cancellationToken);
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // Runs whether the list search above found the invoice, missed it, or threw. An outbox
            // answer counts as a miss when the call failed, returned null data, or returned data
            // whose Status and Uuid are both null; only then is the inbox asked.
            var statusResult = await _eInvoiceService.QueryOutboxStatusAsync(invoice.EInvoiceUUID, cancellationToken);
            if (!statusResult.IsSuccess || statusResult.Data == null || (statusResult.Data.Status == null && statusResult.Data.Uuid == null))
            {
                var inboxResult = await _eInvoiceService.QueryInboxStatusAsync(invoice.EInvoiceUUID, cancellationToken);
                if (inboxResult.IsSuccess && inboxResult.Data != null)
                {
                    // The inbox answer replaces the outbox one only when it succeeds with data.
                    // When both miss, the failure message below therefore comes from the outbox
                    // call.
                    statusResult = inboxResult;
                }
            }

            if (statusResult.IsSuccess && statusResult.Data != null)
            {
                var data = statusResult.Data;
                // A null remote status keeps whatever is stored, which may be the e-Fatura/e-Arşiv
                // label set just above. A non-null status overwrites that label.
                invoice.EInvoiceStatus = data.Status ?? invoice.EInvoiceStatus;

                // Log sorgu sonucu
                var log = new Domain.Entities.Integration.EDocumentLog
                {
                    DocumentType = "EInvoice",
                    DocumentId = invoice.Id,
                    UUID = invoice.EInvoiceUUID,
                    Action = Domain.Entities.Integration.EDocumentAction.Query,
                    IsSuccess = true,
                    Response = $"Status: {data.Status}, GIB: {data.GibResponseCode} - {data.GibResponseDescription}"
                };
                // The log row and the status change are written by a single SaveChangesAsync call.
                _context.EDocumentLogs.Add(log);
                await _context.SaveChangesAsync(cancellationToken);

                // Produces five newline-separated lines. A missing status prints "Bilinmiyor" and
                // any other missing field prints "-".
                return Result<string>.Success(
                    $"Durum: {data.Status ?? "Bilinmiyor"}\n" +
                    $"UUID: {invoice.EInvoiceUUID}\n" +
                    $"Zarf ID: {data.EnvelopeId ?? "-"}\n" +
                    $"GİB Kodu: {data.GibResponseCode ?? "-"}\n" +
                    $"GİB Açıklama: {data.GibResponseDescription ?? "-"}");
            }

            return Result<string>.Failure($"Durum sorgulanamadı: {statusResult.Message}");
        }
        catch (Exception ex)
        {
            return Result<string>.Failure(
                $"e-Fatura durumu sorgulanırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the raw document bytes. The boolean passed to the provider call is false on the
    /// first try and true on the second. Unlike CheckEInvoiceStatusAsync, a missing
    /// _eInvoiceService is a failure here, because nothing can be served from stored fields.
    /// </summary>
    public async Task<Result<byte[]>> GetEInvoicePdfAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        try
        {
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
            if (invoice == null)
            {
                return Result<byte[]>.Failure("Fatura bulunamadı.");
            }

            if (string.IsNullOrEmpty(invoice.EInvoiceUUID))
            {
                return Result<byte[]>.Failure("Bu fatura için e-Fatura gönderilmemiş.");
            }

            if (_eInvoiceService == null)
            {
                return Result<byte[]>.Failure("e-Fatura servisi yapılandırılmamış.");
            }

            // Önce giden faturalardan dene, bulunamazsa gelen faturalardan dene
            var result = await _eInvoiceService.GetInvoicePdfAsync(invoice.EInvoiceUUID, false, cancellationToken);
            if (result.IsSuccess && result.Data != null)
            {
                return Result<byte[]>.Success(result.Data);
            }

            var inboxResult = await _eInvoiceService.GetInvoicePdfAsync(invoice.EInvoiceUUID, true, cancellationToken);
            if (inboxResult.IsSuccess && inboxResult.Data != null)
            {
                return Result<byte[]>.Success(inboxResult.Data);
            }

            // When both tries fail, the outbox call's message is reported. The fixed text is used
            // only if that message is null.
            return Result<byte[]>.Failure(result.Message ?? "PDF alınamadı (outbox + inbox arandı).");
        }
        catch (Exception ex)
        {
            return Result<byte[]>.Failure($"e-Fatura PDF alınırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same lookup order and failure handling as GetEInvoicePdfAsync, but returns the HTML
    /// rendering as a string.
    /// </summary>
    public async Task<Result<string>> GetEInvoiceViewAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        try
        {
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
            if (invoice == null)
            {
                return Result<string>.Failure("Fatura bulunamadı.");
            }

            if (string.IsNullOrEmpty(invoice.EInvoiceUUID))
            {
                return Result<string>.Failure("Bu fatura için e-Fatura gönderilmemiş.");
            }

            if (_eInvoiceService == null)
            {
                return Result<string>.Failure("e-Fatura servisi yapılandırılmamış.");
            }

            // Önce giden faturalardan dene, bulunamazsa gelen faturalardan dene
            var result = await _eInvoiceService.GetInvoiceViewAsync(invoice.EInvoiceUUID, false, cancellationToken);
            if (result.IsSuccess && result.Data != null)
            {
                return Result<string>.Success(result.Data);
            }

            var inboxResult = await _eInvoiceService.GetInvoiceViewAsync(invoice.EInvoiceUUID, true, cancellationToken);
            if (inboxResult.IsSuccess && inboxResult.Data != null)
            {
                return Result<string>.Success(inboxResult.Data);
            }

            return Result<string>.Failure(result.Message ?? "HTML görünümü alınamadı (outbox + inbox arandı).");
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"e-Fatura HTML alınırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries sources in this order: the "ExportInvoice" sequence for export invoices (created on
    /// demand), then "EInvoice", then "SalesInvoice", and finally the database scan below. A failed
    /// export sequence falls through to the general series instead of failing the call. When
    /// _codeSequenceService is null, the method goes straight to the scan.
    /// </summary>
    public async Task<Result<string>> GenerateInvoiceNumberAsync(bool isExport = false, CancellationToken cancellationToken = default)
    {
        try
        {
            // Önce CodeSequence servisini kullan (CodeSequence sayfasından yönetilebilir)
            if (_codeSequenceService != null)
            {
                // İhracat faturaları kendi GİB uyumlu serisinden (gerekirse otomatik oluşturulur)
                if (isExport)
                {
                    await EnsureExportSequenceAsync(cancellationToken);
                    var exportResult = await _codeSequenceService.GetNextNumberAsync("ExportInvoice", cancellationToken);
                    if (exportResult.IsSuccess)
                    {
                        return exportResult;
                    }
                }

                var result = await _codeSequenceService.GetNextNumberAsync("EInvoice", cancellationToken);
                if (!result.IsSuccess)
                {
                    // "SalesInvoice" is tried only when "EInvoice" fails. If both fail, the code
                    // drops to the database scan even though a sequence service exists.
                    result = await _codeSequenceService.GetNextNumberAsync("SalesInvoice", cancellationToken);
                }

                if (result.IsSuccess)
                {
                    return result;
                }
            }

            // Fallback: Eski yönteme göre oluştur (FAT-YYYY-XXXXX)
            var year = DateTime.Now.Year;
            // The year comes from the local clock, so fallback numbers restart each calendar year.
            // The first invoice of a year with no earlier matching number gets sequence 1.
            var prefix = $"FAT-{year}-";

            // Ordering is by length first and then by string, so a six-digit suffix still sorts
            // above "FAT-2025-99999" and the numeric order is kept past the "D5" padding.
            var lastInvoice = await _context.SalesInvoices
                .Where(i => i.InvoiceNumber.StartsWith(prefix))
                .OrderByDescending(i => i.InvoiceNumber.Length)
                .ThenByDescending(i => i.InvoiceNumber)
                .FirstOrDefaultAsync(cancellationToken);

            int sequence = 1;
            // Removing the prefix leaves the numeric suffix. For "FAT-<year>-00042" this parses to
            // 42 and yields 43. A suffix that does not parse as an int restarts the sequence at 1.
            if (lastInvoice != null && int.TryParse(lastInvoice.InvoiceNumber.Replace(prefix, ""), out int lastSequence))
            {
                sequence = lastSequence + 1;
            }

            // D5 pads to at least five digits, so 43 becomes "00043". From 100000 upward the
            // suffix simply grows to six digits.
            return Result<string>.Success($"{prefix}{sequence:D5}");
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Fatura numarası oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Selects every invoice not marked Paid whose DueDate is before the current local time, oldest
    /// due date first. Only Customer and Currency are eagerly loaded for MapToDto, and the entities
    /// are read without change tracking.
    /// </summary>
    public async Task<Result<List<SalesInvoiceDto>>> GetOverdueInvoicesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var invoices = await _context.SalesInvoices
                .Include(i => i.Customer)
                .Include(i => i.Currency)
                .Where(i => i.PaymentStatus != Domain.Enums.PaymentStatus.Paid &&
                           i.DueDate < DateTime.Now)
                .OrderBy(i => i.DueDate)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            var dtos = invoices.Select(i => MapToDto(i)).ToList();
            return Result<List<SalesInvoiceDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<List<SalesInvoiceDto>>.Failure($"Vadesi geçmiş faturalar getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Sums RemainingAmount over the customer's invoices whose PaymentStatus is anything other than
    /// Paid. A customer with no such invoices, or an unknown id, yields a successful 0. Filtering
    /// runs in the database, but the sum is computed in memory over the loaded rows.
    /// </summary>
    public async Task<Result<decimal>> GetCustomerBalanceAsync(int customerId, CancellationToken cancellationToken = default)
    {
        try
        {
            var unpaidInvoices = await _context.SalesInvoices
                .Where(i => i.CustomerId == customerId &&
                           i.PaymentStatus != Domain.Enums.PaymentStatus.Paid)
                .ToListAsync(cancellationToken);

            var totalBalance = unpaidInvoices.Sum(i => i.RemainingAmount);
            return Result<decimal>.Success(totalBalance);
        }
        catch (Exception ex)
        {
            return Result<decimal>.Failure($"Müşteri bakiyesi hesaplanırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes sure an active "ExportInvoice" code sequence exists before GenerateInvoiceNumberAsync
    /// asks it for a number. If any sequence for that document type is active, nothing is created;
    /// otherwise a new active default series is created.
    /// </summary>
    private async Task EnsureExportSequenceAsync(CancellationToken cancellationToken)
    {
        if (_codeSequenceService == null)
            return;
        try
        {
            var existing = await _codeSequenceService.GetByDocumentTypeAsync("ExportInvoice", cancellationToken);
            // A failed lookup is treated the same as "none found" and leads to a create attempt.
            // An existing but inactive series does not count as present.
            if (existing.IsSuccess && existing.Data != null && existing.Data.Any(s => s.IsActive))
                return;

            // The create result is not inspected; the following GetNextNumberAsync call decides
            // whether the export series is usable. The series settings request prefix IHR, the
            // year in the number, a nine-digit length and a yearly reset.
            await _codeSequenceService.CreateAsync(new CYRIVIA.Application.DTOs.System.CreateCodeSequenceDto
            {
                Code = "IHR",
                Name = "İhracat e-Fatura Serisi",
                Description = "İhracat senaryolu e-Fatura numara serisi (GİB: IHR + yıl + 9 hane)",
                DocumentType = "ExportInvoice",
                Prefix = "IHR",
                CurrentNumber = 0,
                NumberLength = 9,
                IncrementBy = 1,
                ResetOnYear = true,
                IncludeYear = true,
                IsDefault = true,
                Priority = 0,
                IsActive = true
            }, cancellationToken);
        }
        catch
        {
            // Sessiz geç; GenerateInvoiceNumberAsync fallback ile çalışır
        }
    }

    /// <summary>
    /// Flattens an invoice and its loaded navigations into a SalesInvoiceDto. Every navigation is
    /// read null-safely, so an unloaded relation gives "" for required text fields and null for
    /// optional ones instead of throwing.
    /// </summary>
    private SalesInvoiceDto MapToDto(Domain.Entities.Sales.SalesInvoice invoice)
    {
        // Fixed fallbacks apply. A non-positive ExchangeRate, for example 0, becomes 1. A null
        // InvoiceTypeCode becomes "SATIS" and a null CreatedBy becomes "". On detail lines, a null
        // TaxId becomes 0 and ProductDescription is always null. Details becomes an empty list
        // when the collection is null.
        return new SalesInvoiceDto
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            InvoiceDate = invoice.InvoiceDate,
            DueDate = invoice.DueDate,
            SalesOrderId = invoice.SalesOrderId,
            SalesOrderNumber = invoice.SalesOrder?.OrderNumber ?? "",
            CustomerId = invoice.CustomerId,
            CustomerName = invoice.Customer?.CompanyName ?? "",
            CustomerCode = invoice.Customer?.PartnerCode,
            CustomerTaxNumber = invoice.Customer?.TaxNumber,
            DeliveryNoteId = invoice.DeliveryNoteId,
            DeliveryNoteNumber = invoice.DeliveryNote?.DeliveryNoteNumber,
            DeliveryNoteIds = invoice.DeliveryNoteIds,
            BillingAddressId = invoice.BillingAddressId,
            BillingAddressText = invoice.BillingAddress?.GetFullAddress() ?? "",
            BillingStreet = invoice.BillingAddress?.GetFullAddress(),
            BillingDistrict = invoice.BillingAddress?.District?.DistrictName,
            BillingCity = invoice.BillingAddress?.City?.CityName,
            BillingPostalCode = invoice.BillingAddress?.PostalCode,
            BillingCountryName = invoice.BillingAddress?.Country?.CountryName,
            BillingCountryCode = invoice.BillingAddress?.Country?.CountryCode,
            Subtotal = invoice.Subtotal,
            DiscountPercent = invoice.DiscountPercent,
            DiscountAmount = invoice.DiscountAmount,
            WithholdingTaxCode = invoice.WithholdingTaxCode,
            WithholdingTaxRate = invoice.WithholdingTaxRate,
            TaxAmount = invoice.TaxAmount,
            TotalAmount = invoice.TotalAmount,
            Status = invoice.Status,
            StatusText = invoice.Status.GetDescription(),
            PaymentStatus = invoice.PaymentStatus,
            PaymentStatusText = invoice.PaymentStatus.GetDescription(),
            PaidAmount = invoice.PaidAmount,
            RemainingAmount = invoice.RemainingAmount,
            CurrencyId = invoice.CurrencyId,
            CurrencyCode = invoice.Currency?.CurrencyCode ?? "",
            ExchangeRate = invoice.ExchangeRate > 0 ? invoice.ExchangeRate : 1m,
            ExportIncoterm = invoice.ExportIncoterm,
            ExportOrigin = invoice.ExportOrigin,
            ExportPaymentMethod = invoice.ExportPaymentMethod,
            ExportBankAccountId = invoice.ExportBankAccountId,
            ExportPackageKap = invoice.ExportPackageKap,
            ExportPackageKoli = invoice.ExportPackageKoli,
            ExportGrossWeight = invoice.ExportGrossWeight,
            ExportNetWeight = invoice.ExportNetWeight,
            ExportFreightAmount = invoice.ExportFreightAmount,
            ExportTransportMode = invoice.ExportTransportMode,
            PaymentTermId = invoice.PaymentTermId,
            PaymentTermName = invoice.PaymentTerm?.TermName,
            InvoiceTypeCode = invoice.InvoiceTypeCode ?? "SATIS",
            EInvoiceScenario = (int)invoice.EInvoiceScenario,
            DispatchDate = invoice.DispatchDate,
            DispatchNumber = invoice.DispatchNumber,
            Notes = invoice.Notes,
            EInvoiceUUID = invoice.EInvoiceUUID,
            EInvoiceSentDate = invoice.EInvoiceSentDate,
            EInvoiceStatus = invoice.EInvoiceStatus,
            CreatedDate = invoice.CreatedDate,
            CreatedBy = invoice.CreatedBy?.ToString() ?? "",
            ModifiedDate = invoice.ModifiedDate,
            ModifiedBy = invoice.ModifiedBy?.ToString(),
            Details = invoice.Details?.Select(d => new SalesInvoiceDetailDto
            {
                Id = d.Id,
                SalesInvoiceId = d.SalesInvoiceId,
                LineNumber = d.LineNumber,
                SalesOrderDetailId = d.SalesOrderDetailId,
                DeliveryNoteDetailId = d.DeliveryNoteDetailId,
                ProductId = d.ProductId,
                ProductCode = d.Product?.ProductCode ?? "",
                ProductName = d.Product?.ProductName ?? "",
                ProductDescription = null,
                Gtin = d.Product?.GTIN,
                GtipCode = d.Product?.GtipCode,
                Quantity = d.Quantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitCode = d.Unit?.UnitCode ?? "",
                UnitName = d.Unit?.UnitName ?? "",
                UnitPrice = d.UnitPrice,
                DiscountPercent = d.DiscountPercent,
                DiscountAmount = d.DiscountAmount,
                TaxId = d.TaxId ?? 0,
                TaxName = d.Tax?.TaxName ?? "",
                TaxRate = d.TaxRate,
                TaxAmount = d.TaxAmount,
                LineTotal = d.LineTotal,
                Notes = d.Notes,
                InventoryLotId = d.InventoryLotId,
                LotNumber = d.LotNumber,
                ExpiryDate = d.ExpiryDate
            }).ToList() ?? new List<SalesInvoiceDetailDto>()
        };
    }
}
