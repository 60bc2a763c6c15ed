/*
 * Defines the JSON shapes for the integrator's REST calls: the credential object sent with each
 * request, and the envelope of success flag, message and typed Value that every response shares.
 * Each empty subclass fixes the Value type for one operation, so a deserializer can be handed a
 * concrete type; for example, SendInvoiceResponse carries a list of InvoiceIdentity records.
 * JsonPropertyName pins every property to its PascalCase wire name, so binding does not depend on
 * the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;

/// <summary>Gartevia kullanıcı bilgisi; her isteğin "userInfo" parametresi.</summary>
public class UserInfo
{
    [JsonPropertyName("Username")] public string Username { get; set; } = string.Empty;
    [JsonPropertyName("Password")] public string Password { get; set; } = string.Empty;
}

/// <summary>Gartevia REST yanıtı: { "IsSucceeded", "Message", "Value" }.</summary>
public class GarteviaResponse<T>
{
    /// <summary>
    /// Check this before reading Value. Value is nullable, so a missing Value deserializes to null.
    /// </summary>
    [JsonPropertyName("IsSucceeded")] public bool IsSucceeded { get; set; }
    [JsonPropertyName("Message")] public string? Message { get; set; }
    [JsonPropertyName("Value")] public T? Value { get; set; }
}

/// <summary>SendInvoice / SaveAsDraft / SendDraft sonucundaki tek fatura kimliği.</summary>
public class InvoiceIdentity
{
    [JsonPropertyName("Id")] public string? Id { get; set; }
    [JsonPropertyName("InvoiceNumber")] public string? InvoiceNumber { get; set; }
    [JsonPropertyName("EnvelopeId")] public string? EnvelopeId { get; set; }
    [JsonPropertyName("Status")] public string? Status { get; set; }
    /// <summary>
    /// StatusCode is a separate nullable number next to the Status text; either one may be absent.
    /// </summary>
    [JsonPropertyName("StatusCode")] public int? StatusCode { get; set; }
    [JsonPropertyName("ErrorMessage")] public string? ErrorMessage { get; set; }
}

public class SendInvoiceResponse : GarteviaResponse<List<InvoiceIdentity>> { }

public class InvoiceListResponse : GarteviaResponse<InvoiceListValue> { }

public class InvoiceStatusResponse : GarteviaResponse<List<InvoiceStatusValue>> { }

public class PdfResponse : GarteviaResponse<PdfValueWrapper> { }

/// <summary>
/// Because T is bool, T? is plain bool here, so a missing Value reads as false rather than null.
/// </summary>
public class BooleanResponse : GarteviaResponse<bool> { }

public class UserAliasResponse : GarteviaResponse<UserAliasValue> { }

public class UserAliasDefinition
{
    [JsonPropertyName("Title")] public string? Title { get; set; }
    /// <summary>
    /// Timestamps are kept as raw strings and are not parsed into dates.
    /// </summary>
    [JsonPropertyName("CreateDateUtc")] public string? CreateDateUtc { get; set; }
}

/// <summary>Mükellefin etiketi (alias); Type "PK" alıcı, "GB" gönderici kutusu.</summary>
public class UserAlias
{
    [JsonPropertyName("Alias")] public string? Alias { get; set; }
    [JsonPropertyName("Title")] public string? Title { get; set; }
    [JsonPropertyName("Type")] public string? Type { get; set; }
    [JsonPropertyName("FirstCreationTime")] public string? FirstCreationTime { get; set; }
    [JsonPropertyName("AliasCreationTime")] public string? AliasCreationTime { get; set; }
}
