/*
 * Models the despatch-advice side of the integration. DespatchDto is the outgoing document body,
 * and it reuses the party, quantity, item, order-reference and shipment types from the invoice
 * models. GarteviaRequest pairs an Action name with a single parameter bag shared by every action,
 * so only the fields an action reads need filling and the rest stay null or zero. The list, status
 * and alias results are plain classes. SendDespatchResponse and DespatchStatusResponse take their
 * fields by inheriting the send-result and status-result types.
 */
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Despatch;

// e-İrsaliye (SOAP) istek gövdesi ve SOAP yanıtından okunan sonuçlar.

public class DespatchDto
{
    public string Uuid { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string IssueDate { get; set; } = string.Empty;
    public string IssueTime { get; set; } = string.Empty;
    /// <summary>
    /// The type code defaults to "SEVK" unless the caller sets another one.
    /// </summary>
    public string DespatchAdviceTypeCode { get; set; } = "SEVK";
    public List<string>? Notes { get; set; }
    public OrderReferenceDto? OrderReference { get; set; }
    public SupplierPartyDto? DespatchSupplierParty { get; set; }
    public CustomerPartyDto? DeliveryCustomerParty { get; set; }
    public ShipmentDto? Shipment { get; set; }
    public List<DespatchLineDto>? DespatchLines { get; set; }
    /// <summary>
    /// Trailer plate and driver national id are flat strings, kept alongside the structured
    /// Shipment data.
    /// </summary>
    public string? TrailerPlate { get; set; }
    public string? DriverTcNo { get; set; }
}

public class SupplierPartyDto
{
    public PartyInfoDto? Party { get; set; }
}

public class CustomerPartyDto
{
    public PartyInfoDto? Party { get; set; }
}

public class DespatchLineDto
{
    public string Id { get; set; } = string.Empty;
    public QuantityDto? DeliveredQuantity { get; set; }
    public ItemDto? Item { get; set; }
    public List<string>? Notes { get; set; }
}

public class GarteviaRequest
{
    public string Action { get; set; } = string.Empty;
    public GarteviaParameters? Parameters { get; set; }
}

public class GarteviaParameters
{
    /// <summary>
    /// UserInfo starts as a new instance, so it is never null, but its credentials are empty
    /// strings until set.
    /// </summary>
    public UserInfo UserInfo { get; set; } = new();
    public List<DespatchDto>? Despatches { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    /// <summary>
    /// The paging fields are plain ints and stay 0 for actions that do not page.
    /// </summary>
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public List<string>? DespatchNumbers { get; set; }
    public string? Uuid { get; set; }
    public string? RejectReason { get; set; }
    public string? VknTckn { get; set; }
}

/// <summary>SendDespatch sonucu (gönderim sonucu alanlarıyla aynı).</summary>
public class SendDespatchResponse : EDespatchSendResult { }

/// <summary>
/// The paging counters of the response sit next to the page of items it returned.
/// </summary>
public class DespatchListResponse
{
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public List<DespatchListItem>? Despatches { get; set; }
}

public class DespatchListItem
{
    public string? Uuid { get; set; }
    public string? DespatchNumber { get; set; }
    /// <summary>
    /// The list results use parsed nullable DateTime values, unlike the string dates in the
    /// outgoing DTOs.
    /// </summary>
    public DateTime? DespatchDate { get; set; }
    public string? DespatchType { get; set; }
    public string? SenderVknTckn { get; set; }
    public string? SenderTitle { get; set; }
    public string? ReceiverVknTckn { get; set; }
    public string? ReceiverTitle { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? EnvelopeId { get; set; }
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public DateTime? CreatedDate { get; set; }
    public DateTime? ActualDespatchDate { get; set; }
}

/// <summary>Durum sorgusu / gönderim yanıtından okunan durum (durum sonucu alanlarıyla aynı).</summary>
public class DespatchStatusResponse : EDespatchStatusResult { }

public class DespatchUserAliasResponse
{
    public List<EDespatchUserAlias>? Aliases { get; set; }
}
