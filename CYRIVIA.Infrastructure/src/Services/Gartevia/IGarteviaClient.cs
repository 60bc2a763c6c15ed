/*
 * Defines the low-level Gartevia e-invoice REST client beneath the e-invoice service. Unlike the
 * service layer, it returns raw provider responses, nullable values or plain booleans instead of
 * ServiceResult wrappers. Send methods take untyped payload objects. Documents are addressed by
 * UUID, and inbox calls are separate from outbox calls.
 */
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>Gartevia e-Fatura REST istemcisi.</summary>
public interface IGarteviaClient
{
    /// <summary>
    /// Reports connectivity as a plain bool with no error detail.
    /// </summary>
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Null means no date was obtained.
    /// </summary>
    Task<DateTime?> GetSystemDateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The payload is typed as object, so its shape is set by the caller.
    /// </summary>
    Task<SendInvoiceResponse> SendInvoiceAsync(object invoice, CancellationToken cancellationToken = default);
    Task<SendInvoiceResponse> SendInvoicesAsync(IEnumerable<object> invoices, CancellationToken cancellationToken = default);
    /// <summary>
    /// Draft flow: save first, then send the stored draft by its UUID.
    /// </summary>
    Task<SendInvoiceResponse> SaveAsDraftAsync(object invoice, CancellationToken cancellationToken = default);
    Task<SendInvoiceResponse> SendDraftAsync(string uuid, CancellationToken cancellationToken = default);
    Task<InvoiceListResponse> GetInboxInvoiceListAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, CancellationToken cancellationToken = default);
    Task<InvoiceListResponse> GetOutboxInvoiceListAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, string? targetVknTckn = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the raw provider response with an untyped body.
    /// </summary>
    Task<GarteviaResponse<object>> GetInvoiceAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result means no detail was returned.
    /// </summary>
    Task<InvoiceDto?> GetInboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default);
    Task<InvoiceDto?> GetOutboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default);
    Task<InvoiceStatusResponse> QueryOutboxInvoiceStatusAsync(string uuid, CancellationToken cancellationToken = default);
    Task<InvoiceStatusResponse> QueryInboxInvoiceStatusAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null PDF or view means nothing was returned; isInbox defaults to true.
    /// </summary>
    Task<byte[]?> GetInvoicePdfAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    Task<string?> GetInvoiceViewAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    Task<bool> IsEInvoiceUserAsync(string vknTckn, CancellationToken cancellationToken = default);
    Task<List<UserAlias>> GetUserAliasesAsync(string vknTckn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists e-invoice users with no tax-number filter.
    /// </summary>
    Task<List<UserAlias>> GetEInvoiceUsersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result means no taxpayer information was returned.
    /// </summary>
    Task<TaxpayerInfo?> QueryTaxpayerAsync(string vknTckn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancellation here covers e-archive invoices, addressed by UUID.
    /// </summary>
    Task<GarteviaResponse<object>> CancelEArchiveInvoiceAsync(string uuid, CancellationToken cancellationToken = default);
}
