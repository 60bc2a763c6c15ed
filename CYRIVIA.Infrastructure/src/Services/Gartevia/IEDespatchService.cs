/*
 * Defines the e-despatch (e-waybill) operations that callers use without touching the provider
 * directly. Every remote call returns a ServiceResult wrapper, so failures come back as results
 * rather than through the return type. Sending accepts a delivery-note entity with optional line
 * overrides, or a ready DTO. Lists are read from the inbox or outbox, either as plain lists or as
 * pages. Documents are addressed by UUID for status, PDF, view, lines and detail, and incoming
 * ones can be accepted or rejected. The last three members build DTOs or despatch-advice XML
 * locally.
 */
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Despatch;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>E-İrsaliye işlemleri (gönderim, gelen/giden kutu, durum, kabul/red).</summary>
public interface IEDespatchService
{
    /// <summary>
    /// Returns a ServiceResult with no payload, only success or failure.
    /// </summary>
    Task<ServiceResult> TestConnectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// When lines is null, the despatch is sent without caller-supplied line input.
    /// </summary>
    Task<ServiceResult<EDespatchSendResult>> SendDespatchAsync(EDeliveryNote despatch, IReadOnlyList<DespatchLineInput>? lines = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends several despatches and returns one send result per despatch in the list.
    /// </summary>
    Task<ServiceResult<List<EDespatchSendResult>>> SendDespatchesAsync(IEnumerable<EDeliveryNote> despatches, CancellationToken cancellationToken = default);
    Task<ServiceResult<EDespatchSendResult>> SendDespatchDtoAsync(DespatchDto despatch, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters are optional. pageIndex starts at 0 and pageSize defaults to 100. despatchNumbers
    /// narrows the list to given numbers.
    /// </summary>
    Task<ServiceResult<List<EDespatchSummary>>> GetInboxDespatchesAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, IEnumerable<string>? despatchNumbers = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same filters as the list call, but the result is an EDespatchPage instead of a bare list.
    /// </summary>
    Task<ServiceResult<EDespatchPage>> GetInboxDespatchesPagedAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, IEnumerable<string>? despatchNumbers = null, CancellationToken cancellationToken = default);
    Task<ServiceResult<List<EDespatchSummary>>> GetOutboxDespatchesAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, IEnumerable<string>? despatchNumbers = null, CancellationToken cancellationToken = default);
    Task<ServiceResult<EDespatchPage>> GetOutboxDespatchesPagedAsync(DateTime? startDate = null, DateTime? endDate = null, int pageIndex = 0, int pageSize = 100, IEnumerable<string>? despatchNumbers = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Outbox and inbox status are queried separately by UUID.
    /// </summary>
    Task<ServiceResult<EDespatchStatusResult>> QueryOutboxStatusAsync(string uuid, CancellationToken cancellationToken = default);
    Task<ServiceResult<EDespatchStatusResult>> QueryInboxStatusAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// isInbox defaults to true, so outbox documents need an explicit false.
    /// </summary>
    Task<ServiceResult<byte[]>> GetDespatchPdfAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    Task<ServiceResult<string>> GetDespatchViewAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the incoming despatch's lines as IncomingLineItem, the input type of product
    /// matching.
    /// </summary>
    Task<ServiceResult<List<IncomingLineItem>>> GetInboxDespatchLinesAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// writeSoapLog defaults to true; pass false to skip the SOAP log for this call.
    /// </summary>
    Task<ServiceResult<EDespatchDetail>> GetInboxDespatchDetailAsync(string uuid, CancellationToken cancellationToken = default, bool writeSoapLog = true);
    Task<ServiceResult<EDespatchDetail>> GetOutboxDespatchDetailAsync(string uuid, CancellationToken cancellationToken = default, bool writeSoapLog = true);
    /// <summary>
    /// Checks whether a tax or identity number is registered for e-despatch.
    /// </summary>
    Task<ServiceResult<bool>> IsEDespatchUserAsync(string vknTckn, CancellationToken cancellationToken = default);
    Task<ServiceResult<List<EDespatchUserAlias>>> GetUserAliasesAsync(string vknTckn, CancellationToken cancellationToken = default);
    Task<ServiceResult> AcceptDespatchAsync(string uuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rejection requires a reason string; acceptance takes only the UUID.
    /// </summary>
    Task<ServiceResult> RejectDespatchAsync(string uuid, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Local conversions with no remote call and no ServiceResult wrapper.
    /// </summary>
    DespatchDto ConvertToDto(EDeliveryNote despatch, IReadOnlyList<DespatchLineInput>? lines = null);
    DespatchDto CreateDespatchDto(string despatchNumber, DateTime despatchDate, PartyInfoDto supplierParty, PartyInfoDto customerParty, List<DespatchLineDto> lines, ShipmentDto? shipment = null, List<string>? notes = null);
    /// <summary>
    /// Returns the despatch advice as an XML string built from the entity and optional lines.
    /// </summary>
    string BuildDespatchAdviceXml(EDeliveryNote despatch, IReadOnlyList<DespatchLineInput>? lines = null);
}
