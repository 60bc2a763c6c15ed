/*
 * Defines the JSON shapes exchanged with the Gartevia service: request wrappers that pair a
 * payload or query with a UserInfo, and an invoice list result. JsonPropertyName attributes fix
 * the wire names, so renaming the C# properties leaves the JSON unchanged.
 */
using System.Text.Json.Serialization;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;

public class GarteviaRequestParameters<T> where T : class
{
    [JsonPropertyName("data")]
    public T Data { get; set; } = null!;

    [JsonPropertyName("userInfo")]
    public UserInfo UserInfo { get; set; } = new();
}

public class SendInvoiceParameters
{
    [JsonPropertyName("userInfo")]
    public UserInfo UserInfo { get; set; } = new();

    [JsonPropertyName("invoices")]
    public List<object> Invoices { get; set; } = new();
}

public class VknQueryParameters
{
    [JsonPropertyName("userInfo")]
    public UserInfo UserInfo { get; set; } = new();

    [JsonPropertyName("vknTckn")]
    public string VknTckn { get; set; } = string.Empty;
}

public class InvoiceListValue
{
    [JsonPropertyName("TotalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("Invoices")]
    public List<InvoiceSummary>? Invoices { get; set; }

    [JsonPropertyName("Items")]
    public List<InvoiceSummary>? Items { get; set; }

    /// <summary>
    /// Prefers Items over Invoices when both are set, and yields null when neither is.
    /// </summary>
    public List<InvoiceSummary>? AllInvoices => Items ?? Invoices;
}
