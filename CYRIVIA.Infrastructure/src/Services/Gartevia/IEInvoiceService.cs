/*
 * Defines the e-invoice operations offered to the rest of the system. Each remote call returns a
 * ServiceResult with a typed payload. Sending accepts an EInvoice entity, a batch of them, or a
 * ready InvoiceDto. Inbox and outbox can be listed or paged, and single invoices are addressed by
 * UUID for status, detail, PDF and view. The last three members build DTOs locally without a
 * remote call.
 */
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using EInvoice = CYRIVIA.Domain.Entities.Integration.EInvoice;
using EInvoiceType = CYRIVIA.Domain.Entities.Integration.EInvoiceType;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>E-Fatura işlemleri (gönderim, gelen/giden kutu, durum, PDF, mükellef sorgusu).</summary>
public interface IEInvoiceService
{
    /// <summary>
    /// Returns success or failure only, with no payload.
    /// </summary>
    Task<ServiceResult> TestConnectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the provider's system date wrapped in a ServiceResult.
    /// </summary>
    Task<ServiceResult<DateTime>> GetSystemDateAsync(CancellationToken cancellationToken = default);
    Task<ServiceResult<EInvoiceSendResult>> SendInvoiceAsync(EInvoice invoice, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns one send result per invoice in the batch.
    /// </summary>
    Task<ServiceResult<List<EInvoiceSendResult>>> SendInvoicesAsync(IEnumerable<EInvoice> invoices, CancellationToken cancellationToken = default);
    Task<ServiceResult<EInvoiceSendResult>> SendInvoiceDtoAsync(InvoiceDto invoice, CancellationToken cancellationToken = default);
    /// <summary>
    /// pageIndex starts at 0 and pageSize defaults to 100. Date bounds are optional.
    /// </summary>
    Task<ServiceResult<List<EInvoiceSummary>>> GetInboxInvoicesAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, CancellationToken cancellationToken = default);
    Task<ServiceResult<InboxInvoicePage>> GetInboxInvoicesPagedAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Outbox listings can also be filtered by the receiver's tax or identity number.
    /// </summary>
    Task<ServiceResult<List<EInvoiceSummary>>> GetOutboxInvoicesAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, string? targetVknTckn = null, CancellationToken cancellationToken = default);
    Task<ServiceResult<OutboxInvoicePage>> GetOutboxInvoicesPagedAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, string? targetVknTckn = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Outbox and inbox statuses are queried separately by UUID.
    /// </summary>
    Task<ServiceResult<EInvoiceStatusResult>> QueryOutboxStatusAsync(string uuid, CancellationToken cancellationToken = default);
    Task<ServiceResult<EInvoiceStatusResult>> QueryInboxStatusAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Inbox and outbox details both come back as InvoiceDto.
    /// </summary>
    Task<ServiceResult<InvoiceDto>> GetInboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default);
    Task<ServiceResult<InvoiceDto>> GetOutboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// isInbox defaults to true, so outbox documents need an explicit false.
    /// </summary>
    Task<ServiceResult<byte[]>> GetInvoicePdfAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    Task<ServiceResult<string>> GetInvoiceViewAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks e-invoice registration and lists aliases for a tax or identity number.
    /// </summary>
    Task<ServiceResult<bool>> IsEInvoiceUserAsync(string vknTckn, CancellationToken cancellationToken = default);
    Task<ServiceResult<List<EInvoiceUserAlias>>> GetUserAliasesAsync(string vknTckn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Converts an EInvoice entity into the DTO used by SendInvoiceDtoAsync.
    /// </summary>
    InvoiceDto ConvertToDto(EInvoice invoice);
    PartyInfoDto CreateSupplierPartyInfo();
    /// <summary>
    /// currencyCode defaults to "TRY". notes is optional.
    /// </summary>
    InvoiceDto CreateInvoiceDto(string invoiceNumber, DateTime invoiceDate, string profileId, string invoiceTypeCode, PartyInfoDto supplierParty, PartyInfoDto customerParty, List<InvoiceLineDto> lines, string currencyCode = "TRY", List<string>? notes = null);
}
