/*
 * Wraps the integrator client in a service whose every public operation returns a ServiceResult
 * instead of throwing: each call forwards to IGarteviaClient, checks the response flag or null
 * result, maps the payload into domain result types, and turns exceptions into logged failures
 * carrying the exception message. Outgoing invoices take the path SendInvoiceAsync → ConvertToDto
 * → SendInvoiceDtoAsync → client, and ConvertToDto builds a single-line, single-tax document from
 * an EInvoice entity's totals. The supplier party is rebuilt on each conversion from the default
 * active integrator settings row in the database, with field-by-field fallback to the options
 * snapshot when the row or a field is missing. CreateInvoiceDto builds a multi-line document from
 * caller-supplied lines and parties.
 */
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EInvoice = CYRIVIA.Domain.Entities.Integration.EInvoice;
using EIntegratorType = CYRIVIA.Domain.Entities.Integration.IntegratorType;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// E-Fatura servis implementasyonu
/// </summary>
public class EInvoiceService : IEInvoiceService
{
    /// <summary>
    /// Every remote operation in this class goes through this client; the service adds no retries
    /// or caching, it only maps results and catches exceptions.
    /// </summary>
    private readonly IGarteviaClient _client;
    /// <summary>
    /// Options snapshot read once in the constructor; only CompanyVkn and CompanyName are read from
    /// it, as fallbacks when the database settings row is absent or lacks them.
    /// </summary>
    private readonly GarteviaSettings _settings;
    /// <summary>
    /// Used only by LoadIntegratorSettings, which creates and disposes a fresh context on each
    /// call, so the service never holds a long-lived context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<EInvoiceService> _logger;

    public EInvoiceService(
        IGarteviaClient client,
        IOptions<GarteviaSettings> settings,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<EInvoiceService> logger)
    {
        _client = client;
        _settings = settings.Value;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    #region Connection

    /// <summary>
    /// A false answer from the client and a thrown exception both end as Failure; only the
    /// exception case logs and includes the exception message in the result.
    /// </summary>
    public async Task<ServiceResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var success = await _client.TestConnectionAsync(cancellationToken);
            return success
                ? ServiceResult.Success("Gartevia bağlantısı başarılı")
                : ServiceResult.Failure("Gartevia bağlantısı kurulamadı");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TestConnection hatası");
            return ServiceResult.Failure($"Bağlantı hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// A null date from the client is reported as Failure rather than as a default DateTime, so
    /// callers never receive DateTime.MinValue as a successful value.
    /// </summary>
    public async Task<ServiceResult<DateTime>> GetSystemDateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var date = await _client.GetSystemDateAsync(cancellationToken);
            return date.HasValue
                ? ServiceResult<DateTime>.Success(date.Value)
                : ServiceResult<DateTime>.Failure("Sistem tarihi alınamadı");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetSystemDate hatası");
            return ServiceResult<DateTime>.Failure($"Sistem tarihi hatası: {ex.Message}");
        }
    }

    #endregion

    #region Send Invoice

    /// <summary>
    /// ConvertToDto runs inside this try, so an exception during conversion, such as one raised
    /// while building the customer party, is logged with the invoice UUID and returned as Failure
    /// instead of escaping.
    /// </summary>
    public async Task<ServiceResult<EInvoiceSendResult>> SendInvoiceAsync(
        EInvoice invoice,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var invoiceDto = ConvertToDto(invoice);
            return await SendInvoiceDtoAsync(invoiceDto, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendInvoice hatası - UUID: {UUID}", invoice.UUID);
            return ServiceResult<EInvoiceSendResult>.Failure($"Fatura gönderme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends all invoices in one client request; a response with IsSucceeded false fails the whole
    /// batch, while per-invoice problems surface only through each result's StatusCode and
    /// ErrorMessage.
    /// </summary>
    public async Task<ServiceResult<List<EInvoiceSendResult>>> SendInvoicesAsync(
        IEnumerable<EInvoice> invoices,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // ToList forces every conversion before the request is made, so an exception on any
            // one invoice aborts the batch before anything is sent; each conversion also performs
            // its own settings lookup against the database.
            var invoiceDtos = invoices.Select(ConvertToDto).ToList();
            var response = await _client.SendInvoicesAsync(invoiceDtos, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<List<EInvoiceSendResult>>.Failure(response.Message ?? "Fatura gönderilemedi");
            }

            // Results keep the order the client returns them in, with no matching back to the
            // input invoices; a null Value yields an empty list that is still reported as Success.
            var results = response.Value?.Select(v => new EInvoiceSendResult
            {
                Uuid = v.Id,
                InvoiceNumber = v.InvoiceNumber,
                EnvelopeId = v.EnvelopeId,
                Status = v.Status,
                StatusCode = v.StatusCode,
                ErrorMessage = v.ErrorMessage
            }).ToList();

            return ServiceResult<List<EInvoiceSendResult>>.Success(results ?? new List<EInvoiceSendResult>(), "Faturalar gönderildi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendInvoices hatası");
            return ServiceResult<List<EInvoiceSendResult>>.Failure($"Toplu fatura gönderme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Public entry point also used by SendInvoiceAsync, so DTOs built elsewhere, for example by
    /// CreateInvoiceDto, are sent and logged the same way.
    /// </summary>
    public async Task<ServiceResult<EInvoiceSendResult>> SendInvoiceDtoAsync(
        InvoiceDto invoice,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("E-Fatura gönderiliyor - UUID: {UUID}, No: {No}", invoice.Uuid, invoice.Id);

            var response = await _client.SendInvoiceAsync(invoice, cancellationToken);

            if (!response.IsSucceeded)
            {
                _logger.LogWarning("E-Fatura gönderilemedi - UUID: {UUID}, Hata: {Error}", invoice.Uuid, response.Message);
                return ServiceResult<EInvoiceSendResult>.Failure(response.Message ?? "Fatura gönderilemedi");
            }

            // Only the first identity in the response is used; any further entries are ignored,
            // which matches a single-invoice send.
            var identity = response.Value?.FirstOrDefault();
            // When the response carries no identity, Uuid and InvoiceNumber fall back to the DTO's
            // own values while EnvelopeId, Status, StatusCode and ErrorMessage stay null, so a
            // Success here does not by itself guarantee an envelope id.
            var result = new EInvoiceSendResult
            {
                Uuid = identity?.Id ?? invoice.Uuid,
                InvoiceNumber = identity?.InvoiceNumber ?? invoice.Id,
                EnvelopeId = identity?.EnvelopeId,
                Status = identity?.Status,
                StatusCode = identity?.StatusCode,
                ErrorMessage = identity?.ErrorMessage
            };

            _logger.LogInformation("E-Fatura gönderildi - UUID: {UUID}, EnvelopeId: {EnvelopeId}", result.Uuid, result.EnvelopeId);
            return ServiceResult<EInvoiceSendResult>.Success(result, "Fatura başarıyla gönderildi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendInvoiceDto hatası - UUID: {UUID}", invoice.Uuid);
            return ServiceResult<EInvoiceSendResult>.Failure($"Fatura gönderme hatası: {ex.Message}");
        }
    }

    #endregion

    #region Inbox Invoices

    /// <summary>
    /// Dates, page index and page size pass to the client unchanged; the page index defaults to 0
    /// and is not checked here, so any range rules are the client's.
    /// </summary>
    public async Task<ServiceResult<List<EInvoiceSummary>>> GetInboxInvoicesAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.GetInboxInvoiceListAsync(
                startDate, endDate, pageIndex, pageSize, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<List<EInvoiceSummary>>.Failure(response.Message ?? "Gelen faturalar alınamadı");
            }

            var summaries = (response.Value?.AllInvoices ?? new List<InvoiceSummary>())
                .Select(MapToSummary)
                .ToList();

            // TotalCount is interpolated as it comes; if Value is null the number renders empty in
            // the message, unlike the paged variant, which falls back to the item count.
            return ServiceResult<List<EInvoiceSummary>>.Success(summaries, $"Toplam {response.Value?.TotalCount} fatura, {summaries.Count} adet yüklendi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInboxInvoices hatası");
            return ServiceResult<List<EInvoiceSummary>>.Failure($"Gelen fatura listesi hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Same request as GetInboxInvoicesAsync, but returns the total alongside the items so callers
    /// can compute further pages.
    /// </summary>
    public async Task<ServiceResult<InboxInvoicePage>> GetInboxInvoicesPagedAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.GetInboxInvoiceListAsync(
                startDate, endDate, pageIndex, pageSize, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<InboxInvoicePage>.Failure(response.Message ?? "Gelen faturalar alınamadı");
            }

            var allInvoices = response.Value?.AllInvoices ?? new List<InvoiceSummary>();
            // TotalCount falls back to the number of items on this page when the response omits
            // it, so 37 returned items with no total give a TotalCount of 37.
            var page = new InboxInvoicePage
            {
                Items = allInvoices.Select(MapToSummary).ToList(),
                TotalCount = response.Value?.TotalCount ?? allInvoices.Count
            };
            return ServiceResult<InboxInvoicePage>.Success(page, $"Toplam {page.TotalCount} fatura, {page.Items.Count} adet yüklendi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInboxInvoicesPaged hatası");
            return ServiceResult<InboxInvoicePage>.Failure($"Gelen fatura listesi hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the Effective* accessors of the summary, so whichever source field those choose
    /// decides the result; InvoiceDate is parsed with DateTime.TryParse under the current culture
    /// and becomes null when the text is null or unparsable, and InvoiceType falls back to Type's
    /// string form when InvoiceType is null.
    /// </summary>
    private static EInvoiceSummary MapToSummary(InvoiceSummary s)
    {
        return new EInvoiceSummary
        {
            Uuid = s.EffectiveUUID,
            InvoiceNumber = s.EffectiveInvoiceNumber,
            InvoiceDate = DateTime.TryParse(s.EffectiveDate, out var date) ? date : null,
            InvoiceType = s.InvoiceType ?? s.Type?.ToString(),
            ProfileId = s.ProfileId,
            TargetVknTckn = s.EffectiveVkn,
            TargetTitle = s.TargetTitle,
            TotalAmount = s.EffectiveAmount,
            TaxAmount = s.EffectiveTax,
            PayableAmount = s.PayableAmount,
            CurrencyCode = s.EffectiveCurrency,
            Status = s.Status?.ToString(),
            StatusCode = s.StatusCode,
            EnvelopeId = s.EffectiveEnvelopeId,
            Scenario = s.Scenario,
            InvoiceTipType = s.InvoiceTipType
        };
    }

    #endregion

    #region Outbox Invoices

    /// <summary>
    /// Thin wrapper over the paged call with no try of its own, since the paged method already
    /// converts exceptions to Failure; it keeps the page's message and drops TotalCount.
    /// </summary>
    public async Task<ServiceResult<List<EInvoiceSummary>>> GetOutboxInvoicesAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        string? targetVknTckn = null,
        CancellationToken cancellationToken = default)
    {
        var pageResult = await GetOutboxInvoicesPagedAsync(
            startDate, endDate, pageIndex, pageSize, targetVknTckn, cancellationToken);

        // A success whose Data is null is also reported as Failure here, with the page's message
        // when present.
        return pageResult.IsSuccess && pageResult.Data != null
            ? ServiceResult<List<EInvoiceSummary>>.Success(pageResult.Data.Items, pageResult.Message)
            : ServiceResult<List<EInvoiceSummary>>.Failure(pageResult.Message ?? "Giden faturalar alınamadı");
    }

    /// <summary>
    /// Unlike the inbox listing, this accepts a target VKN/TCKN filter and passes it straight to
    /// the client; a null value sends no filter value.
    /// </summary>
    public async Task<ServiceResult<OutboxInvoicePage>> GetOutboxInvoicesPagedAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        string? targetVknTckn = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.GetOutboxInvoiceListAsync(
                startDate, endDate, pageIndex, pageSize, targetVknTckn, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<OutboxInvoicePage>.Failure(response.Message ?? "Giden faturalar alınamadı");
            }

            // A null Value gives an empty page whose TotalCount falls back to the item count, so 0
            // here; that is still a Success.
            var allOutbox = response.Value?.AllInvoices ?? new List<InvoiceSummary>();
            var page = new OutboxInvoicePage
            {
                Items = allOutbox.Select(MapToSummary).ToList(),
                TotalCount = response.Value?.TotalCount ?? allOutbox.Count
            };

            return ServiceResult<OutboxInvoicePage>.Success(page, $"Toplam {page.TotalCount} fatura, {page.Items.Count} adet yüklendi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetOutboxInvoicesPaged hatası");
            return ServiceResult<OutboxInvoicePage>.Failure($"Giden fatura listesi hatası: {ex.Message}");
        }
    }

    #endregion

    #region Status Query

    /// <summary>
    /// A succeeded response with an empty or null Value still yields Success, carrying a result
    /// whose fields are all null because MapToStatusResult accepts null.
    /// </summary>
    public async Task<ServiceResult<EInvoiceStatusResult>> QueryOutboxStatusAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.QueryOutboxInvoiceStatusAsync(uuid, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<EInvoiceStatusResult>.Failure(response.Message ?? "Durum sorgulanamadı");
            }

            // Only the first status entry is mapped; a query by one UUID is expected to return one
            // entry.
            var status = response.Value?.FirstOrDefault();
            var result = MapToStatusResult(status);

            return ServiceResult<EInvoiceStatusResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "QueryOutboxStatus hatası - UUID: {UUID}", uuid);
            return ServiceResult<EInvoiceStatusResult>.Failure($"Durum sorgulama hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirror of QueryOutboxStatusAsync against the inbox endpoint, with the same first-entry and
    /// null-result behaviour.
    /// </summary>
    public async Task<ServiceResult<EInvoiceStatusResult>> QueryInboxStatusAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.QueryInboxInvoiceStatusAsync(uuid, cancellationToken);

            if (!response.IsSucceeded)
            {
                return ServiceResult<EInvoiceStatusResult>.Failure(response.Message ?? "Durum sorgulanamadı");
            }

            var status = response.Value?.FirstOrDefault();
            var result = MapToStatusResult(status);

            return ServiceResult<EInvoiceStatusResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "QueryInboxStatus hatası - UUID: {UUID}", uuid);
            return ServiceResult<EInvoiceStatusResult>.Failure($"Durum sorgulama hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Null-tolerant: with v null every property is null. Uuid prefers InvoiceId over UUID,
    /// StatusDescription prefers StatusDescription over Message, and ResponseDate is parsed with
    /// the current culture, becoming null on failure.
    /// </summary>
    private static EInvoiceStatusResult MapToStatusResult(InvoiceStatusValue? v)
    {
        return new EInvoiceStatusResult
        {
            Uuid = v?.InvoiceId ?? v?.UUID,
            Status = v?.Status?.ToString(),
            StatusCode = v?.StatusCode,
            StatusDescription = v?.StatusDescription ?? v?.Message,
            EnvelopeId = v?.EnvelopeId,
            ResponseDate = DateTime.TryParse(v?.ResponseDate, out var rd) ? rd : null,
            GibResponseCode = v?.GibResponseCode,
            GibResponseDescription = v?.GibResponseDescription
        };
    }

    #endregion

    #region Invoice Detail

    /// <summary>
    /// The client signals "not found or not readable" by returning null, which becomes a Failure
    /// with a fixed message; exceptions become a Failure carrying their message.
    /// </summary>
    public async Task<ServiceResult<InvoiceDto>> GetInboxInvoiceDetailAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetInboxInvoiceDetailAsync(uuid, cancellationToken);

            if (result != null)
            {
                return ServiceResult<InvoiceDto>.Success(result);
            }

            return ServiceResult<InvoiceDto>.Failure("Fatura detayı alınamadı.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInboxInvoiceDetail hatası - UUID: {UUID}", uuid);
            return ServiceResult<InvoiceDto>.Failure($"Fatura detay hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Same contract as the inbox detail call, against the outbox endpoint.
    /// </summary>
    public async Task<ServiceResult<InvoiceDto>> GetOutboxInvoiceDetailAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.GetOutboxInvoiceDetailAsync(uuid, cancellationToken);

            if (result != null)
            {
                return ServiceResult<InvoiceDto>.Success(result);
            }

            return ServiceResult<InvoiceDto>.Failure("Giden fatura detayı alınamadı.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetOutboxInvoiceDetail hatası - UUID: {UUID}", uuid);
            return ServiceResult<InvoiceDto>.Failure($"Giden fatura detay hatası: {ex.Message}");
        }
    }

    #endregion

    #region PDF & View

    /// <summary>
    /// isInbox selects which side the document is fetched from and is passed through unchanged; it
    /// defaults to true, so outgoing invoices need it set to false.
    /// </summary>
    public async Task<ServiceResult<byte[]>> GetInvoicePdfAsync(
        string uuid,
        bool isInbox = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var pdf = await _client.GetInvoicePdfAsync(uuid, isInbox, cancellationToken);
            
            // A zero-length array is treated like null, so a Success always carries at least one
            // byte.
            if (pdf == null || pdf.Length == 0)
            {
                return ServiceResult<byte[]>.Failure("PDF alınamadı");
            }

            return ServiceResult<byte[]>.Success(pdf);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInvoicePdf hatası - UUID: {UUID}", uuid);
            return ServiceResult<byte[]>.Failure($"PDF alma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Null and empty HTML are both Failure; whitespace-only content still counts as a Success.
    /// </summary>
    public async Task<ServiceResult<string>> GetInvoiceViewAsync(
        string uuid,
        bool isInbox = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var html = await _client.GetInvoiceViewAsync(uuid, isInbox, cancellationToken);
            
            if (string.IsNullOrEmpty(html))
            {
                return ServiceResult<string>.Failure("HTML görünümü alınamadı");
            }

            return ServiceResult<string>.Success(html);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInvoiceView hatası - UUID: {UUID}", uuid);
            return ServiceResult<string>.Failure($"HTML görünümü hatası: {ex.Message}");
        }
    }

    #endregion

    #region User Check

    /// <summary>
    /// A "not a user" answer is still Success with Data false; Failure means only that the check
    /// itself threw, so callers must read Data rather than IsSuccess.
    /// </summary>
    public async Task<ServiceResult<bool>> IsEInvoiceUserAsync(
        string vknTckn,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var isEInvoiceUser = await _client.IsEInvoiceUserAsync(vknTckn, cancellationToken);
            return ServiceResult<bool>.Success(isEInvoiceUser, isEInvoiceUser ? "E-Fatura kullanıcısı" : "E-Fatura kullanıcısı değil");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IsEInvoiceUser hatası - VKN: {VKN}", vknTckn);
            return ServiceResult<bool>.Failure($"Kullanıcı kontrolü hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns every alias the client reports for the tax number, with the count in the message; an
    /// empty list is a Success with "0 alias" in the message.
    /// </summary>
    public async Task<ServiceResult<List<EInvoiceUserAlias>>> GetUserAliasesAsync(
        string vknTckn,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var aliases = await _client.GetUserAliasesAsync(vknTckn, cancellationToken);

            // Both timestamps are parsed with DateTime.TryParse under the current culture and
            // become null when missing or unparsable; a null aliases collection would throw here
            // and end in the catch below.
            var result = aliases.Select(a => new EInvoiceUserAlias
            {
                Alias = a.Alias,
                Title = a.Title,
                Type = a.Type,
                FirstCreationTime = DateTime.TryParse(a.FirstCreationTime, out var fct) ? fct : null,
                AliasCreationTime = DateTime.TryParse(a.AliasCreationTime, out var act) ? act : null
            }).ToList();

            return ServiceResult<List<EInvoiceUserAlias>>.Success(result, $"{result.Count} alias bulundu");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetUserAliases hatası - VKN: {VKN}", vknTckn);
            return ServiceResult<List<EInvoiceUserAlias>>.Failure($"Alias listesi hatası: {ex.Message}");
        }
    }

    #endregion

    #region Converters

    /// <summary>
    /// Domain EInvoice entity'sini Gartevia InvoiceDto'ya çevirir
    /// </summary>
    public InvoiceDto ConvertToDto(EInvoice invoice)
    {
        // Builds a one-line document from entity totals only: Id falls back to a fixed prefix plus
        // local time formatted yyyyMMddHHmmss, so two unnumbered invoices converted in the same
        // second get the same Id. Dates are split into yyyy-MM-dd and HH:mm:ss strings. Every
        // EInvoiceType maps to profile TICARIFATURA, and only Return maps to type code IADE, all
        // others to SATIS. Notes become a single-item list or null when empty.
        return new InvoiceDto
        {
            Uuid = invoice.UUID,
            Id = invoice.InvoiceNumber ?? $"CYRIVIA{DateTime.Now:yyyyMMddHHmmss}",
            IssueDate = invoice.InvoiceDate.ToString("yyyy-MM-dd"),
            IssueTime = invoice.InvoiceDate.ToString("HH:mm:ss"),
            ProfileId = GetProfileId(invoice.Type),
            InvoiceTypeCode = GetInvoiceTypeCode(invoice.Type),
            DocumentCurrencyCode = invoice.CurrencyCode,
            Notes = string.IsNullOrEmpty(invoice.Notes) ? null : new List<string> { invoice.Notes },

            // Supplier (Gönderici) - DB ayarları, yoksa appsettings
            AccountingSupplierParty = CreateSupplierParty(),

            // Customer (Alıcı)
            AccountingCustomerParty = CreateCustomerParty(invoice),

            // Tax - Basit KDV
            TaxTotals = new List<TaxTotalDto>
            {
                new TaxTotalDto
                {
                    // The document-level tax total and the single line's tax total repeat the same
                    // numbers, so the header and the line always agree.
                    TaxAmount = invoice.TaxTotal,
                    TaxSubtotals = new List<TaxSubtotalDto>
                    {
                        new TaxSubtotalDto
                        {
                            // Percent is derived from the totals rather than stored: SubTotal 1000
                            // and TaxTotal 180 give 180 / 1000 × 100 = 18.00, rounded to two
                            // places. The SubTotal > 0 guard yields 0 for a zero or negative
                            // subtotal instead of dividing.
                            TaxableAmount = invoice.SubTotal,
                            TaxAmount = invoice.TaxTotal,
                            Percent = invoice.SubTotal > 0 ? Math.Round((invoice.TaxTotal / invoice.SubTotal) * 100, 2) : 0,
                            TaxCategory = new TaxCategoryDto
                            {
                                TaxScheme = new TaxSchemeDetailDto
                                {
                                    Id = "0015",
                                    Name = "KDV"
                                }
                            }
                        }
                    }
                }
            },

            // Monetary Total
            LegalMonetaryTotal = new MonetaryTotalDto
            {
                LineExtensionAmount = invoice.SubTotal,
                TaxExclusiveAmount = invoice.SubTotal,
                TaxInclusiveAmount = invoice.GrandTotal,
                PayableAmount = invoice.GrandTotal
            },

            // Line Items
            InvoiceLines = new List<InvoiceLineDto>
            {
                new InvoiceLineDto
                {
                    // A single line with quantity 1 and price equal to SubTotal, so price ×
                    // quantity matches LineExtensionAmount and the LegalMonetaryTotal figures
                    // above.
                    Id = "1",
                    InvoicedQuantity = new QuantityDto { Value = 1, UnitCode = "C62" },
                    LineExtensionAmount = invoice.SubTotal,
                    Item = new ItemDto { Name = "Fatura Kalemi" },
                    Price = new PriceDto { PriceAmount = invoice.SubTotal },
                    TaxTotal = new TaxTotalDto
                    {
                        TaxAmount = invoice.TaxTotal,
                        TaxSubtotals = new List<TaxSubtotalDto>
                        {
                            new TaxSubtotalDto
                            {
                                TaxableAmount = invoice.SubTotal,
                                TaxAmount = invoice.TaxTotal,
                                Percent = invoice.SubTotal > 0 ? Math.Round((invoice.TaxTotal / invoice.SubTotal) * 100, 2) : 0,
                                TaxCategory = new TaxCategoryDto
                                {
                                    TaxScheme = new TaxSchemeDetailDto { Id = "0015", Name = "KDV" }
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Supplier (gönderici) party oluşturur
    /// </summary>
    public PartyInfoDto CreateSupplierPartyInfo() => CreateSupplierParty();

    /// <summary>
    /// IntegratorSettings'den (DB) aktif Gartevia ayarlarını yükler.
    /// Başarısız olursa null döner — appsettings fallback kullanılır.
    /// </summary>
    private Domain.Entities.Integration.IntegratorSettings? LoadIntegratorSettings()
    {
        try
        {
            // A new context is created and disposed per call, so each conversion re-reads the row
            // and picks up changes without restarting; any database error is swallowed into a
            // warning and null.
            using var ctx = _contextFactory.CreateDbContext();
            // The row must be active, marked default and of the Gartevia type. If several rows
            // match, which one FirstOrDefault picks depends on the database's order.
            return ctx.IntegratorSettings
                .FirstOrDefault(s => s.IsActive && s.IsDefault && s.Type == EIntegratorType.Gartevia);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IntegratorSettings DB'den yüklenemedi, appsettings fallback kullanılacak");
            return null;
        }
    }

    private PartyInfoDto CreateSupplierParty()
    {
        // Called once per supplier party, so each ConvertToDto and each CreateSupplierPartyInfo
        // call queries the database.
        var settings = LoadIntegratorSettings();

        // Fallback is per field: a settings row with a null CompanyVkn still uses the options
        // value for VKN while its other fields come from the row.
        var vkn = settings?.CompanyVkn ?? _settings.CompanyVkn;
        var name = settings?.CompanyName ?? _settings.CompanyName;
        // Only VKN and name fall back to the options; the other fields fall back to empty strings,
        // which the steps below turn into omitted elements, and the city falls back to İstanbul.
        var registryNo = settings?.RegistryNo ?? "";   // Ticaret Sicil No
        var taxOffice = settings?.TaxOffice ?? "";       // VD Adı
        var address = settings?.CompanyAddress ?? "";
        var city = settings?.City ?? "İstanbul";
        var district = settings?.District ?? "";
        var postal = settings?.PostalCode ?? "";

        // The VKN identification is always present and always first, even if the resolved value is
        // null.
        var partyIdentifications = new List<PartyIdentificationDto>
        {
            new PartyIdentificationDto
            {
                Id = new IdentificationDto { Value = vkn, SchemeId = "VKN" }
            }
        };

        // Ticaret Sicil No varsa ekle
        if (!string.IsNullOrEmpty(registryNo))
        {
            // A second identification with scheme TICARETSICILNO is added only for a non-empty
            // registry number, so with no settings row the party carries the VKN alone.
            partyIdentifications.Add(new PartyIdentificationDto
            {
                Id = new IdentificationDto { Value = registryNo, SchemeId = "TICARETSICILNO" }
            });
        }

        // Empty address, district and postal code become null rather than empty strings; the
        // tax-office scheme is attached only when the office name is not blank, including
        // whitespace-only names.
        return new PartyInfoDto
        {
            Party = new PartyDto
            {
                PartyIdentifications = partyIdentifications,

                PartyName = new PartyNameDto { Name = name },

                PostalAddress = new AddressDto
                {
                    StreetName = !string.IsNullOrEmpty(address) ? address : null,
                    CitySubdivisionName = !string.IsNullOrEmpty(district) ? district : null,
                    CityName = city,
                    PostalZone = !string.IsNullOrEmpty(postal) ? postal : null,
                    Country = new CountryDto { IdentificationCode = "TR", Name = "Türkiye" }
                },

                PartyTaxScheme = !string.IsNullOrWhiteSpace(taxOffice)
                    ? new PartyTaxSchemeDto { TaxScheme = new TaxSchemeDto { Name = taxOffice } }
                    : null
            }
        };
    }

    /// <summary>
    /// Customer (alıcı) party oluşturur
    /// </summary>
    private static PartyInfoDto CreateCustomerParty(EInvoice invoice)
    {
        // Only the partner's identifier, name and a fixed country are sent; no street or city is
        // set for the customer.
        return new PartyInfoDto
        {
            Party = new PartyDto
            {
                PartyIdentifications = new List<PartyIdentificationDto>
                {
                    new PartyIdentificationDto
                    {
                        // The scheme is chosen by length alone: an 11-character value is sent as
                        // TCKN, any other length, such as 10, as VKN. A null PartnerVKN would
                        // throw on Length, which SendInvoiceAsync turns into a Failure.
                        Id = new IdentificationDto { Value = invoice.PartnerVKN, SchemeId = invoice.PartnerVKN.Length == 11 ? "TCKN" : "VKN" }
                    }
                },
                PartyName = new PartyNameDto { Name = invoice.PartnerName },
                PostalAddress = new AddressDto
                {
                    Country = new CountryDto { IdentificationCode = "TR", Name = "Türkiye" }
                }
            }
        };
    }

    /// <summary>
    /// Fatura tipine göre profil ID'si
    /// </summary>
    private static string GetProfileId(EInvoiceType type) => type switch
    {
        EInvoiceType.Invoice => "TICARIFATURA",
        EInvoiceType.SalesInvoice => "TICARIFATURA",
        EInvoiceType.Return => "TICARIFATURA",
        EInvoiceType.Proforma => "TICARIFATURA",
        _ => "TICARIFATURA"
    };

    /// <summary>
    /// Fatura tipi kodu
    /// </summary>
    private static string GetInvoiceTypeCode(EInvoiceType type) => type switch
    {
        EInvoiceType.Invoice => "SATIS",
        EInvoiceType.SalesInvoice => "SATIS",
        EInvoiceType.Return => "IADE",
        EInvoiceType.Proforma => "SATIS",
        _ => "SATIS"
    };

    /// <summary>
    /// Basit fatura DTO oluşturur (hızlı gönderim için)
    /// </summary>
    public InvoiceDto CreateInvoiceDto(
        string invoiceNumber,
        DateTime invoiceDate,
        string profileId,
        string invoiceTypeCode,
        PartyInfoDto supplierParty,
        PartyInfoDto customerParty,
        List<InvoiceLineDto> lines,
        string currencyCode = "TRY",
        List<string>? notes = null)
    {
        // Totals are computed from the supplied lines rather than taken from the caller; lines
        // without a TaxTotal add 0 tax, and an empty list gives 0 for every total and no tax
        // subtotals.
        var subTotal = lines.Sum(l => l.LineExtensionAmount);
        var taxTotal = lines.Sum(l => l.TaxTotal?.TaxAmount ?? 0);
        // The grand total is the plain sum, e.g. lines of 100 and 200 with tax 18 and 36 give
        // subTotal 300, taxTotal 54 and grandTotal 354, used for both TaxInclusiveAmount and
        // PayableAmount.
        var grandTotal = subTotal + taxTotal;

        // A new random UUID is generated on every call, so building the DTO twice for the same
        // invoice number produces two distinct documents.
        return new InvoiceDto
        {
            Uuid = Guid.NewGuid().ToString(),
            Id = invoiceNumber,
            IssueDate = invoiceDate.ToString("yyyy-MM-dd"),
            IssueTime = invoiceDate.ToString("HH:mm:ss"),
            ProfileId = profileId,
            InvoiceTypeCode = invoiceTypeCode,
            DocumentCurrencyCode = currencyCode,
            Notes = notes,
            AccountingSupplierParty = supplierParty,
            AccountingCustomerParty = customerParty,
            TaxTotals = new List<TaxTotalDto>
            {
                new TaxTotalDto
                {
                    // Subtotals are grouped by tax scheme id, with a missing id counted as 0015;
                    // amounts are summed per group, while Percent and TaxCategory come from the
                    // group's first subtotal, so same-scheme lines at different rates merge into
                    // one entry carrying the first line's rate.
                    TaxAmount = taxTotal,
                    TaxSubtotals = lines
                        .Where(l => l.TaxTotal != null)
                        .SelectMany(l => l.TaxTotal!.TaxSubtotals)
                        .GroupBy(s => s.TaxCategory?.TaxScheme?.Id ?? "0015")
                        .Select(g => new TaxSubtotalDto
                        {
                            TaxableAmount = g.Sum(s => s.TaxableAmount),
                            TaxAmount = g.Sum(s => s.TaxAmount),
                            Percent = g.First().Percent,
                            TaxCategory = g.First().TaxCategory
                        })
                        .ToList()
                }
            },
            LegalMonetaryTotal = new MonetaryTotalDto
            {
                LineExtensionAmount = subTotal,
                TaxExclusiveAmount = subTotal,
                TaxInclusiveAmount = grandTotal,
                PayableAmount = grandTotal
            },
            InvoiceLines = lines
        };
    }

    #endregion
}
