/*
 * Plain data shapes for JSON payloads exchanged with the Gartevia service, filled by
 * System.Text.Json through the exact key names in each JsonPropertyName. Every property is
 * settable and mostly nullable, so a key that is absent from a response stays null instead of
 * failing deserialization. InvoiceSummary keeps pairs of alternative keys side by side and exposes
 * computed Effective properties that pick one value from each pair, so callers read one value
 * without checking which key the response used.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;

using System.Text.Json.Serialization;

/// <summary>
/// Computed members have only getters, so the serializer does not read them when populating the
/// object.
/// </summary>
public class InvoiceSummary
{
    [JsonPropertyName("UUID")] public string? UUID { get; set; }
    [JsonPropertyName("DocumentId")] public string? DocumentId { get; set; }
    [JsonPropertyName("InvoiceNumber")] public string? InvoiceNumber { get; set; }
    [JsonPropertyName("InvoiceId")] public string? InvoiceId { get; set; }
    [JsonPropertyName("InvoiceDate")] public string? InvoiceDate { get; set; }
    [JsonPropertyName("ExecutionDate")] public string? ExecutionDate { get; set; }
    [JsonPropertyName("InvoiceType")] public string? InvoiceType { get; set; }
    [JsonPropertyName("Type")] public int? Type { get; set; }
    [JsonPropertyName("ProfileId")] public string? ProfileId { get; set; }
    [JsonPropertyName("TargetVknTckn")] public string? TargetVknTckn { get; set; }
    [JsonPropertyName("TargetTcknVkn")] public string? TargetTcknVkn { get; set; }
    [JsonPropertyName("TargetTitle")] public string? TargetTitle { get; set; }
    [JsonPropertyName("TotalAmount")] public decimal? TotalAmount { get; set; }
    [JsonPropertyName("TaxAmount")] public decimal? TaxAmount { get; set; }
    [JsonPropertyName("TaxTotal")] public decimal? TaxTotal { get; set; }
    [JsonPropertyName("PayableAmount")] public decimal? PayableAmount { get; set; }
    [JsonPropertyName("TaxExclusiveAmount")] public decimal? TaxExclusiveAmount { get; set; }
    [JsonPropertyName("CurrencyCode")] public string? CurrencyCode { get; set; }
    [JsonPropertyName("DocumentCurrencyCode")] public string? DocumentCurrencyCode { get; set; }
    /// <summary>
    /// Declared as object so any JSON shape, whether number, string or object, deserializes without
    /// error; System.Text.Json then stores it as a JsonElement, which callers must inspect
    /// themselves. StatusCode is the typed alternative.
    /// </summary>
    [JsonPropertyName("Status")] public object? Status { get; set; }
    [JsonPropertyName("StatusCode")] public int? StatusCode { get; set; }
    [JsonPropertyName("EnvelopeId")] public string? EnvelopeId { get; set; }
    [JsonPropertyName("EnvelopeIdentifier")] public string? EnvelopeIdentifier { get; set; }
    [JsonPropertyName("CreateDateUtc")] public string? CreateDateUtc { get; set; }
    [JsonPropertyName("Scenario")] public int? Scenario { get; set; }
    [JsonPropertyName("InvoiceTipType")] public int? InvoiceTipType { get; set; }
    [JsonPropertyName("InvoiceTipTypeCode")] public int? InvoiceTipTypeCode { get; set; }

    /// <summary>
    /// True if any one of the three codes matches, and a null code never matches. For example,
    /// Scenario null, InvoiceTipType 2 and InvoiceTipTypeCode 3 give true; all three null give
    /// false.
    /// </summary>
    public bool IsEArchiveInvoice => Scenario == 1 || InvoiceTipType == 3 || InvoiceTipTypeCode == 3;
    /// <summary>
    /// Each Effective property returns the first key of its pair when it is non-null, otherwise the
    /// second. For example, DocumentId null and UUID "a" yield "a"; if both are set, DocumentId
    /// wins.
    /// </summary>
    public string? EffectiveUUID => DocumentId ?? UUID;
    public string? EffectiveInvoiceNumber => InvoiceId ?? InvoiceNumber;
    public string? EffectiveDate => ExecutionDate ?? InvoiceDate;
    public string? EffectiveVkn => TargetTcknVkn ?? TargetVknTckn;
    public string? EffectiveCurrency => DocumentCurrencyCode ?? CurrencyCode;
    /// <summary>
    /// PayableAmount takes priority over TotalAmount, and null is returned only when both are
    /// missing.
    /// </summary>
    public decimal? EffectiveAmount => PayableAmount ?? TotalAmount;
    public decimal? EffectiveTax => TaxTotal ?? TaxAmount;
    public string? EffectiveEnvelopeId => EnvelopeIdentifier ?? EnvelopeId;
}

/// <summary>
/// Per-invoice status record. Status and StatusCode are separate nullable integers with no fallback
/// between them, so a caller must choose which one to read.
/// </summary>
public class InvoiceStatusValue
{
    [JsonPropertyName("InvoiceId")] public string? InvoiceId { get; set; }
    [JsonPropertyName("UUID")] public string? UUID { get; set; }
    [JsonPropertyName("Status")] public int? Status { get; set; }
    [JsonPropertyName("StatusCode")] public int? StatusCode { get; set; }
    [JsonPropertyName("StatusDescription")] public string? StatusDescription { get; set; }
    [JsonPropertyName("Message")] public string? Message { get; set; }
    [JsonPropertyName("ResponseDate")] public string? ResponseDate { get; set; }
    [JsonPropertyName("EnvelopeId")] public string? EnvelopeId { get; set; }
    [JsonPropertyName("GibResponseCode")] public string? GibResponseCode { get; set; }
    [JsonPropertyName("GibResponseDescription")] public string? GibResponseDescription { get; set; }
}

/// <summary>
/// Holds only the Data string. Decoding it into a document is left to the caller.
/// </summary>
public class PdfValueWrapper
{
    [JsonPropertyName("Data")] public string? Data { get; set; }
}

/// <summary>
/// Four independent alias lists, split by inbox direction and by invoice versus despatch. Any list
/// is null when its key is missing, so callers must null-check before enumerating.
/// </summary>
public class UserAliasValue
{
    [JsonPropertyName("Definition")] public UserAliasDefinition? Definition { get; set; }
    [JsonPropertyName("ReceiverboxAliases")] public List<AliasEntry>? ReceiverboxAliases { get; set; }
    [JsonPropertyName("SenderboxAliases")] public List<AliasEntry>? SenderboxAliases { get; set; }
    [JsonPropertyName("DespatchReceiverboxAliases")] public List<AliasEntry>? DespatchReceiverboxAliases { get; set; }
    [JsonPropertyName("DespatchSenderboxAliases")] public List<AliasEntry>? DespatchSenderboxAliases { get; set; }
}

public class AliasEntry
{
    [JsonPropertyName("Alias")] public string? Alias { get; set; }
    [JsonPropertyName("Type")] public int? Type { get; set; }
    [JsonPropertyName("Enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("SystemCreateDate")] public string? SystemCreateDate { get; set; }
    [JsonPropertyName("SystemDeleteDate")] public string? SystemDeleteDate { get; set; }
}

/// <summary>
/// Unlike the other models, IsEInvoiceUser and IsEDespatchUser are non-nullable. A missing key
/// leaves them false, while an explicit JSON null makes System.Text.Json throw.
/// </summary>
public class TaxpayerInfo
{
    [JsonPropertyName("VknTckn")] public string? VknTckn { get; set; }
    [JsonPropertyName("Title")] public string? Title { get; set; }
    [JsonPropertyName("TaxOffice")] public string? TaxOffice { get; set; }
    [JsonPropertyName("Address")] public string? Address { get; set; }
    [JsonPropertyName("City")] public string? City { get; set; }
    [JsonPropertyName("District")] public string? District { get; set; }
    [JsonPropertyName("IsEInvoiceUser")] public bool IsEInvoiceUser { get; set; }
    [JsonPropertyName("IsEDespatchUser")] public bool IsEDespatchUser { get; set; }
    [JsonPropertyName("EInvoiceRegisterDate")] public string? EInvoiceRegisterDate { get; set; }
    [JsonPropertyName("Aliases")] public List<UserAlias>? Aliases { get; set; }
}
