/*
 * Sends every call as a JSON POST to one configured endpoint and maps the answers onto typed
 * responses or invoice DTOs. Each public operation builds a parameter dictionary and passes it
 * with an action name to SendRequestAsync. That method adds the credentials, serializes the
 * envelope, posts it, logs it, unwraps the "Data" element and deserializes the result. A bad HTTP
 * status or an undeserializable body comes back as default, which most public methods turn into a
 * failed response object; transport errors are rethrown. The invoice detail methods instead take
 * the raw JSON and walk its "...Field"/"valueField" tree through ParseFieldStyleInvoice and the
 * static helpers below it.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gartevia e-Fatura/e-Arşiv REST API İstemcisi
/// </summary>
public class GarteviaClient : IGarteviaClient
{
    /// <summary>
    /// Injected client whose BaseAddress and Timeout are set in the constructor, so it must not
    /// have sent a request before this instance is built, because HttpClient rejects those changes
    /// after its first request.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Bound options captured once at construction; they are read only as the base passed to
    /// WithDefaultRow, never directly.
    /// </summary>
    private readonly GarteviaSettings _appSettings;
    /// <summary>
    /// Used only to resolve the effective settings through WithDefaultRow.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    // Her okumada Entegratör Ayarları'nın varsayılan satırı, yoksa appsettings.
    private GarteviaSettings _settings => _appSettings.WithDefaultRow(_contextFactory);
    private readonly ILogger<GarteviaClient> _logger;
    /// <summary>
    /// CamelCase renames the properties of typed objects such as UserInfo on output.
    /// Case-insensitive reading lets PascalCase response properties like "IsSucceeded" bind.
    /// Dictionary keys are governed by a separate key policy, so "Action" and "parameters" are
    /// written exactly as given.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Resolves settings through _settings at construction, so BaseUrl must be an absolute URI or
    /// the Uri constructor throws, and TimeoutSeconds must give a positive span that HttpClient
    /// accepts as a timeout.
    /// </summary>
    public GarteviaClient(
        HttpClient httpClient,
        IOptions<GarteviaSettings> settings,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<GarteviaClient> logger)
    {
        _httpClient = httpClient;
        _appSettings = settings.Value;
        _contextFactory = contextFactory;
        _logger = logger;
        
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        // Base URL'yi ayarla
        _httpClient.BaseAddress = new Uri(_settings.BaseUrl);
        // With the default completion option, PostAsync buffers the whole body, so this limit
        // covers the full response read and not only the headers.
        _httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);
    }

    #region Helper Methods

    /// <summary>
    /// Builds a fresh credential object from the current settings on each call; the credentials
    /// travel inside the JSON body of every request, not in HTTP headers.
    /// </summary>
    private UserInfo GetUserInfo()
    {
        return new UserInfo
        {
            Username = _settings.Username,
            Password = _settings.Password
        };
    }

    /// <summary>
    /// Returns the deserialized T, or default when the status is not 2xx, the data does not fit T,
    /// or the JSON is the literal null. It rethrows when the transport fails or is cancelled, when
    /// the body is not valid JSON, or when its root is not an object, because JsonDocument.Parse
    /// and TryGetProperty run outside the inner try. Callers rely on that split: most public
    /// methods map default to a failed response but let exceptions propagate.
    /// </summary>
    private async Task<T?> SendRequestAsync<T>(string action, Dictionary<string, object?> additionalParams, CancellationToken cancellationToken)
    {
        // Paremetreleri hazırla (userInfo her zaman eklenir)
        var parameters = new Dictionary<string, object?>
        {
            ["userInfo"] = GetUserInfo()
        };

        // Ek parametreleri veya içerideki nested query gibi objeleri ekle
        foreach (var param in additionalParams)
        {
            // Extra keys overwrite earlier ones, so a caller passing "userInfo" would replace the
            // credentials; for example { ["invoiceId"] = "X1" } yields parameters { userInfo,
            // invoiceId }.
            parameters[param.Key] = param.Value;
        }

        // The envelope is { "Action": ..., "parameters": { ... } }. Because the values are typed
        // as object, System.Text.Json writes each one by its runtime type, which is how anonymous
        // or DTO invoice objects and nested query dictionaries keep their full shape.
        var requestData = new Dictionary<string, object?>
        {
            ["Action"] = action,
            ["parameters"] = parameters
        };

        // This exact string is what goes over the wire; the masked copy below is used only for
        // logs.
        var json = JsonSerializer.Serialize(requestData, _jsonOptions);

        // Loglar için şifresi maskelenmiş istek gövdesi
        var logParameters = new Dictionary<string, object?>(parameters)
        {
            ["userInfo"] = new UserInfo { Username = _settings.Username, Password = "***" }
        };
        // Built before the try block so the catch handlers can still write the request to the file
        // log. The shallow copy replaces only the credential entry, and every other parameter is
        // shared with the real request.
        var logJson = JsonSerializer.Serialize(
            new Dictionary<string, object?> { ["Action"] = action, ["parameters"] = logParameters }, _jsonOptions);
        
        // This flag gates only the ILogger debug entries; WriteRestLog runs on every call
        // regardless of it.
        if (_settings.EnableRequestLogging)
        {
            _logger.LogDebug("Gartevia API Request - Action: {Action}, URL: {URL}, Body: {Body}", 
                action, _settings.BaseUrl, logJson);
        }

        try
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Every action posts to the current BaseUrl, so every action shares one
            // endpoint and differs only by the "Action" field in the body.
            var response = await _httpClient.PostAsync(_settings.BaseUrl, content, cancellationToken);
            // The body is read before the status check so that error responses are also logged and
            // written to file.
            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
            
            if (_settings.EnableRequestLogging)
            {
                // Unlike the request, the response body is logged verbatim without masking.
                _logger.LogDebug("Gartevia API Response - Action: {Action}, Status: {Status}, Body: {Body}", 
                    action, response.StatusCode, responseJson);
            }
            
            // Log REST API request/response to file
            WriteRestLog(action, logJson, responseJson, (int)response.StatusCode);
            
            // A non-success status is reported by returning default rather than throwing, which
            // public methods translate into IsSucceeded = false with a fixed message.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Gartevia API Error - Action: {Action}, Status: {Status}, Response: {Response}",
                    action, response.StatusCode, responseJson);
                return default;
            }

            // JSON Dokümanını ayrıştırıp sadece "Data" bloğunu hedefle, UserInfo'yu es geç
            using var document = JsonDocument.Parse(responseJson);
            // RootElement.TryGetProperty throws when the root is an array or a scalar, so such a
            // body ends up in the outer catch and is rethrown.
            var root = document.RootElement;

            // Response genelde { "Data": { "Value": ... } } şeklindedir
            string jsonToDeserialize = responseJson;
            // Example: {"Data":{"IsSucceeded":true,"Value":"..."}} deserializes only the inner
            // object into T; a body without "Data" is deserialized whole.
            if (root.TryGetProperty("Data", out var dataElement))
            {
                jsonToDeserialize = dataElement.GetRawText();
            }

            try
            {
                // The input is a standalone string, so the result does not depend on the
                // JsonDocument disposed at the end of this scope.
                return JsonSerializer.Deserialize<T>(jsonToDeserialize, _jsonOptions);
            }
            catch (JsonException jsonEx)
            {
                // Logs the full data JSON so that mismatches between the response and T can be
                // inspected.
                _logger.LogError(jsonEx, "Gartevia API Deserialize Error - Action: {Action}, Json: {Json}",
                    action, jsonToDeserialize);

                // Debug log: serialize hatası da dosyaya kaydedilsin
                WriteRestLog(action, logJson,
                    $"DESERIALIZE ERROR: {jsonEx.Message}\n\nRESPONSE BODY:\n{responseJson}\n\nDATA JSON:\n{jsonToDeserialize}",
                    (int)response.StatusCode);

                return default;
            }
        }
        catch (Exception ex)
        {
            // Reached by HttpRequestException, by timeout or cancellation exceptions, and by parse
            // failures. Status 0 marks that no HTTP status applies, and throw; keeps the original
            // stack trace for the caller.
            _logger.LogError(ex, "Gartevia API Exception - Action: {Action}, URL: {URL}", action, _settings.BaseUrl);
            WriteRestLog(action, logJson, $"EXCEPTION: {ex.Message}", 0);
            throw;
        }
    }

    /// <summary>
    /// Writes one file per call under the application base directory, named from the action and the
    /// local time to the second. WriteAllText replaces an existing file, so two calls with the same
    /// action in the same second leave only the later content. Every I/O failure is swallowed so
    /// that logging never affects the request outcome.
    /// </summary>
    private void WriteRestLog(string action, string request, string response, int statusCode)
    {
        try
        {
            var logDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
            System.IO.Directory.CreateDirectory(logDir);
            // Example: action "SendInvoice" at 14:03:07 produces
            // "rest_SendInvoice_<yyyyMMdd>_140307.log".
            var fileName = $"rest_{action}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            var content =
                $"=== Gartevia REST API Log ===\n" +
                $"Tarih: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                $"Action: {action}\n" +
                $"URL: {_settings.BaseUrl}\n" +
                $"HTTP Status: {statusCode}\n\n" +
                $"--- REQUEST ---\n{request}\n\n" +
                $"--- RESPONSE ---\n{response}\n";
            System.IO.File.WriteAllText(System.IO.Path.Combine(logDir, fileName), content);
        }
        catch
        {
            // Log hatası sessizce yutulsun
        }
    }

    #endregion

    #region Test Connection

    /// <summary>
    /// Returns true only when a response is parsed and reports IsSucceeded; null results, HTTP
    /// errors, cancellation and every other exception all give false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await SendRequestAsync<GarteviaResponse<object>>(
                "TestConnection", new Dictionary<string, object?>(), cancellationToken);
            
            _logger.LogInformation("TestConnection result: IsSucceeded={IsSucceeded}, Message={Message}", 
                result?.IsSucceeded, result?.Message);
            
            return result?.IsSucceeded ?? false;
        }
        catch (HttpRequestException ex)
        {
            // Kept separate from the general catch only to log a more specific message; the result
            // is the same false.
            _logger.LogError(ex, "TestConnection HTTP hatası - URL erişilemez olabilir");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TestConnection failed");
            return false;
        }
    }

    /// <summary>
    /// Returns the server date only when the call succeeds and Value parses with DateTime.TryParse,
    /// which uses the current culture. Any failure, including thrown exceptions, is logged and
    /// gives null.
    /// </summary>
    public async Task<DateTime?> GetSystemDateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await SendRequestAsync<GarteviaResponse<string>>(
                "GetSystemDate", new Dictionary<string, object?>(), cancellationToken);
            
            if (result?.IsSucceeded == true && DateTime.TryParse(result.Value, out var date))
            {
                return date;
            }
            
            _logger.LogWarning("GetSystemDate failed: IsSucceeded={IsSucceeded}, Value={Value}", 
                result?.IsSucceeded, result?.Value);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetSystemDate failed");
            return null;
        }
    }

    #endregion

    #region Invoice Operations

    public async Task<SendInvoiceResponse> SendInvoiceAsync(object invoice, CancellationToken cancellationToken = default)
    {
        // Wraps the single invoice in an array so it uses the same "SendInvoice" payload as the
        // batch method.
        return await SendInvoicesAsync(new[] { invoice }, cancellationToken);
    }

    /// <summary>
    /// ToList enumerates the sequence once before serialization. Each element is serialized by its
    /// runtime type, and an empty sequence sends an empty "invoices" array.
    /// </summary>
    public async Task<SendInvoiceResponse> SendInvoicesAsync(IEnumerable<object> invoices, CancellationToken cancellationToken = default)
    {
        // Unlike the status and test methods, there is no try here, so exceptions rethrown by
        // SendRequestAsync reach the caller.
        var result = await SendRequestAsync<SendInvoiceResponse>(
            "SendInvoice",
            new Dictionary<string, object?> { ["invoices"] = invoices.ToList() },
            cancellationToken);
            
        return result ?? new SendInvoiceResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Taslak halinde fatura XML'ini Gartevia sistemine gönderir.
    /// </summary>
    public async Task<SendInvoiceResponse> SaveAsDraftAsync(object invoice, CancellationToken cancellationToken = default)
    {
        // Same "invoices" array shape as SendInvoice; only the action name differs.
        const string action = "SaveAsDraft";
        var additionalParams = new Dictionary<string, object?> { ["invoices"] = new[] { invoice } };

        var result = await SendRequestAsync<SendInvoiceResponse>(action, additionalParams, cancellationToken);
        return result ?? new SendInvoiceResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Taslak durumundaki faturayı gönderir.
    /// </summary>
    public async Task<SendInvoiceResponse> SendDraftAsync(string uuid, CancellationToken cancellationToken = default)
    {
        // This action takes the identifier under the key "uuid", whereas the fetch actions use
        // "invoiceId".
        var result = await SendRequestAsync<SendInvoiceResponse>(
            "SendDraft",
            new Dictionary<string, object?> { ["uuid"] = uuid },
            cancellationToken);
            
        return result ?? new SendInvoiceResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Filters are nested under a "query" object. Null dates are still sent, as JSON null, because
    /// null dictionary values are not skipped with these options.
    /// </summary>
    public async Task<InvoiceListResponse> GetInboxInvoiceListAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        const string action = "GetInboxInvoiceList";

        var queryParams = new Dictionary<string, object?>
        {
            ["ExecutionStartDate"] = startDate?.ToString("yyyy-MM-dd"),
            ["ExecutionEndDate"] = endDate?.ToString("yyyy-MM-dd"),
            ["PageIndex"] = pageIndex,
            ["PageSize"] = pageSize
        };

        var additionalParams = new Dictionary<string, object?>
        {
            ["query"] = queryParams
        };

        var result = await SendRequestAsync<InvoiceListResponse>(action, additionalParams, cancellationToken);
        return result ?? new InvoiceListResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Same query shape as the inbox list, plus an optional counterparty filter.
    /// </summary>
    public async Task<InvoiceListResponse> GetOutboxInvoiceListAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        string? targetVknTckn = null,
        CancellationToken cancellationToken = default)
    {
        const string action = "GetOutboxInvoiceList";

        var queryParams = new Dictionary<string, object?>
        {
            ["ExecutionStartDate"] = startDate?.ToString("yyyy-MM-dd"),
            ["ExecutionEndDate"] = endDate?.ToString("yyyy-MM-dd"),
            ["PageIndex"] = pageIndex,
            ["PageSize"] = pageSize
        };

        // The filter is added only for non-blank input and trimmed, so " 1234567890 " is sent as
        // "1234567890" and "   " adds no key.
        if (!string.IsNullOrWhiteSpace(targetVknTckn))
        {
            queryParams["TargetTcknVkn"] = targetVknTckn.Trim();
        }

        var additionalParams = new Dictionary<string, object?>
        {
            ["query"] = queryParams
        };

        var result = await SendRequestAsync<InvoiceListResponse>(action, additionalParams, cancellationToken);
        return result ?? new InvoiceListResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// isInbox selects between the inbox and outbox action names. Value is returned as an untyped
    /// object, leaving any parsing to the caller.
    /// </summary>
    public async Task<GarteviaResponse<object>> GetInvoiceAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default)
    {
        var action = isInbox ? "GetInboxInvoice" : "GetOutboxInvoice";
        var result = await SendRequestAsync<GarteviaResponse<object>>(
            action,
            new Dictionary<string, object?> { ["invoiceId"] = uuid },
            cancellationToken);
            
        return result ?? new GarteviaResponse<object> { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// GetInboxInvoice field-style JSON'unu InvoiceDto'ya parse eder.
    /// </summary>
    public async Task<InvoiceDto?> GetInboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default)
    {
        // Deserializes Value as a JsonElement so that the field-style tree can be walked by hand
        // instead of being bound to a fixed type.
        var result = await SendRequestAsync<GarteviaResponse<System.Text.Json.JsonElement>>(
            "GetInboxInvoice",
            new Dictionary<string, object?> { ["invoiceId"] = uuid },
            cancellationToken);

        // ValueKind is Undefined when the response had no "Value" property, because Value then
        // keeps its default JsonElement.
        if (result?.IsSucceeded != true || result.Value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        // The invoice tree sits under the "Invoice" property of Value; without it the method
        // returns null instead of an empty DTO.
        if (!result.Value.TryGetProperty("Invoice", out var inv))
        {
            return null;
        }

        // The requested uuid is passed so it can fill Uuid when the payload lacks it.
        return ParseFieldStyleInvoice(inv, uuid);
    }

    /// <summary>
    /// GetOutboxInvoice field-style JSON'unu InvoiceDto'ya parse eder.
    /// </summary>
    public async Task<InvoiceDto?> GetOutboxInvoiceDetailAsync(string uuid, CancellationToken cancellationToken = default)
    {
        // Mirrors GetInboxInvoiceDetailAsync with the outbox action and the same parsing path.
        var result = await SendRequestAsync<GarteviaResponse<System.Text.Json.JsonElement>>(
            "GetOutboxInvoice",
            new Dictionary<string, object?> { ["invoiceId"] = uuid },
            cancellationToken);

        if (result?.IsSucceeded != true || result.Value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        if (!result.Value.TryGetProperty("Invoice", out var inv))
        {
            return null;
        }

        return ParseFieldStyleInvoice(inv, uuid);
    }

    // Field-style parse helper — Invoice JSON'undan InvoiceDto çıkar
    private InvoiceDto? ParseFieldStyleInvoice(System.Text.Json.JsonElement inv, string uuid)
    {
        try
        {
            // Missing header fields become empty strings, except Uuid, which falls back to the
            // requested id, and the currency, which falls back to "TRY".
            var dto = new InvoiceDto
            {
                Id = GetFieldString(inv, "idField", "valueField") ?? "",
                Uuid = GetFieldString(inv, "uUIDField", "valueField") ?? uuid,
                IssueDate = GetFieldString(inv, "issueDateField", "valueField") ?? "",
                IssueTime = GetFieldString(inv, "issueTimeField", "valueField") ?? "",
                ProfileId = GetFieldString(inv, "profileIDField", "valueField") ?? "",
                InvoiceTypeCode = GetFieldString(inv, "invoiceTypeCodeField", "valueField") ?? "",
                DocumentCurrencyCode = GetFieldString(inv, "documentCurrencyCodeField", "valueField") ?? "TRY"
            };

            // LegalMonetaryTotal
            if (SafeTryGetProperty(inv, "legalMonetaryTotalField", out var monEl) && monEl.ValueKind == JsonValueKind.Object)
            {
                // Each amount is read through SafeGetDecimal, so both {"valueField": 100.5} and a
                // bare 100.5 give 100.5, while a missing or non-numeric value gives 0.
                dto.LegalMonetaryTotal = new MonetaryTotalDto
                {
                    LineExtensionAmount = SafeTryGetProperty(monEl, "lineExtensionAmountField", out var le) ? SafeGetDecimal(le) : 0m,
                    TaxExclusiveAmount = SafeTryGetProperty(monEl, "taxExclusiveAmountField", out var te) ? SafeGetDecimal(te) : 0m,
                    TaxInclusiveAmount = SafeTryGetProperty(monEl, "taxInclusiveAmountField", out var ti) ? SafeGetDecimal(ti) : 0m,
                    PayableAmount = SafeTryGetProperty(monEl, "payableAmountField", out var pa) ? SafeGetDecimal(pa) : 0m,
                };
            }

            // PricingExchangeRate / TaxExchangeRate
            dto.PricingExchangeRate = ParseExchangeRate(inv, "pricingExchangeRateField");
            // Both rates stay null when the block is absent or its rate is not positive.
            dto.TaxExchangeRate = ParseExchangeRate(inv, "taxExchangeRateField");

            // TaxTotals
            if (SafeTryGetProperty(inv, "taxTotalField", out var taxEl))
            {
                // An empty result leaves the DTO's own default TaxTotals in place rather than
                // replacing it with an empty list.
                var taxTotals = ParseTaxTotals(taxEl);
                if (taxTotals.Count > 0) dto.TaxTotals = taxTotals;
            }

            // WithholdingTax
            if (SafeTryGetProperty(inv, "withholdingTaxTotalField", out var wtTaxEl))
            {
                var wt = ParseTaxTotals(wtTaxEl);
                if (wt.Count > 0) dto.WithholdingTaxTotals = wt;
            }

            // Notes
            if (SafeTryGetProperty(inv, "noteField", out var noteEl))
            {
                // Notes is assigned as soon as the property exists, so a block whose entries are
                // all empty produces an empty list rather than null.
                dto.Notes = new List<string>();
                var noteItems = noteEl.ValueKind == JsonValueKind.Array
                    ? noteEl.EnumerateArray().ToList()
                    : new System.Collections.Generic.List<System.Text.Json.JsonElement> { noteEl };
                foreach (var n in noteItems)
                {
                    string? noteText = null;
                    // With a single field name, GetFieldString returns ToString for non-string
                    // values, so {"valueField": 5} becomes the note "5".
                    if (n.ValueKind == JsonValueKind.Object) noteText = GetFieldString(n, "valueField");
                    else if (n.ValueKind == JsonValueKind.String) noteText = n.GetString();
                    if (!string.IsNullOrEmpty(noteText)) dto.Notes.Add(noteText);
                }
            }

            // Despatch references
            if (SafeTryGetProperty(inv, "despatchDocumentReferenceField", out var dispRefEl))
            {
                // Each reference is kept only if it is an object with a non-blank id.
                var refItems = dispRefEl.ValueKind == JsonValueKind.Array
                    ? dispRefEl.EnumerateArray().ToList()
                    : new System.Collections.Generic.List<System.Text.Json.JsonElement> { dispRefEl };
                dto.DespatchDocumentReferences = new System.Collections.Generic.List<CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice.DocumentReferenceDto>();
                foreach (var it in refItems)
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    // The first lookup handles {"idField":{"valueField":"D1"}}. When idField is a
                    // plain string such as "D1", that lookup returns null and the fallback returns
                    // the string itself.
                    var id = GetFieldString(it, "idField", "valueField") ?? GetFieldString(it, "idField");
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    dto.DespatchDocumentReferences.Add(new CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice.DocumentReferenceDto
                    {
                        Id = id,
                        IssueDate = GetFieldString(it, "issueDateField", "valueField") ?? GetFieldString(it, "issueDateField")
                    });
                }
            }

            // Invoice-level BillingReference
            if (SafeTryGetProperty(inv, "billingReferenceField", out var invBillRefEl))
            {
                // Only entries that carry an object under "invoiceDocumentReferenceField" with a
                // non-blank id are kept. The list is assigned even when nothing qualifies.
                var refItems = invBillRefEl.ValueKind == JsonValueKind.Array
                    ? invBillRefEl.EnumerateArray().ToList()
                    : new System.Collections.Generic.List<System.Text.Json.JsonElement> { invBillRefEl };
                dto.BillingReferences = new System.Collections.Generic.List<CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice.BillingReferenceDto>();
                foreach (var br in refItems)
                {
                    if (br.ValueKind != JsonValueKind.Object) continue;
                    if (!SafeTryGetProperty(br, "invoiceDocumentReferenceField", out var idref)) continue;
                    if (idref.ValueKind != JsonValueKind.Object) continue;
                    var id = GetFieldString(idref, "idField", "valueField") ?? GetFieldString(idref, "idField");
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    dto.BillingReferences.Add(new CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice.BillingReferenceDto
                    {
                        InvoiceDocumentReference = new CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice.BillingDocRefDto
                        {
                            Id = id,
                            IssueDate = GetFieldString(idref, "issueDateField", "valueField") ?? GetFieldString(idref, "issueDateField")
                        }
                    });
                }
            }

            // InvoiceLine
            if (SafeTryGetProperty(inv, "invoiceLineField", out var linesEl))
            {
                // Every element becomes one line DTO in payload order, even when none of its known
                // fields are present.
                var lines = linesEl.ValueKind == JsonValueKind.Array
                    ? linesEl.EnumerateArray().ToList()
                    : new System.Collections.Generic.List<System.Text.Json.JsonElement> { linesEl };
                foreach (var line in lines)
                {
                    var dl = new InvoiceLineDto();
                    // Note (inline list OR single).
                    if (SafeTryGetProperty(line, "noteField", out var noteEls))
                    {
                        // Line notes are trimmed and whitespace-only entries are dropped. The
                        // invoice-level notes above are kept untrimmed.
                        var noteList = new System.Collections.Generic.List<string>();
                        if (noteEls.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var n in noteEls.EnumerateArray())
                            {
                                var t = n.ValueKind == JsonValueKind.Object ? GetFieldString(n, "valueField") : n.GetString();
                                if (!string.IsNullOrWhiteSpace(t)) noteList.Add(t.Trim());
                            }
                        }
                        else
                        {
                            var t = noteEls.ValueKind == JsonValueKind.Object ? GetFieldString(noteEls, "valueField") : noteEls.GetString();
                            if (!string.IsNullOrWhiteSpace(t)) noteList.Add(t.Trim());
                        }
                        if (noteList.Count > 0) dl.Notes = noteList;
                    }
                    // The unit code falls back to "C62" when unitCodeField is missing or is not a
                    // JSON string.
                    if (SafeTryGetProperty(line, "invoicedQuantityField", out var qtyEl))
                        dl.InvoicedQuantity = new QuantityDto
                        {
                            Value = SafeTryGetProperty(qtyEl, "valueField", out var qv) ? SafeGetDecimal(qv) : 0m,
                            UnitCode = SafeTryGetProperty(qtyEl, "unitCodeField", out var qu) && qu.ValueKind == JsonValueKind.String ? qu.GetString() ?? "C62" : "C62"
                        };
                    // Accepts either a wrapped {"valueField": n} or a bare number; a wrapped
                    // non-numeric value yields 0.
                    if (SafeTryGetProperty(line, "lineExtensionAmountField", out var lea))
                        dl.LineExtensionAmount = SafeTryGetProperty(lea, "valueField", out var lev) ? SafeGetDecimal(lev) : SafeGetDecimal(lea);
                    // Price is set only when both the price block and its amount exist.
                    if (SafeTryGetProperty(line, "priceField", out var priceEl) &&
                        SafeTryGetProperty(priceEl, "priceAmountField", out var pae))
                        dl.Price = new PriceDto { PriceAmount = SafeTryGetProperty(pae, "valueField", out var pav) ? SafeGetDecimal(pav) : SafeGetDecimal(pae) };
                    if (SafeTryGetProperty(line, "itemField", out var itemEl) && itemEl.ValueKind == JsonValueKind.Object)
                    {
                        // Name defaults to an empty string, while Description stays null unless
                        // descriptionField is an object carrying valueField; an array form also
                        // yields null.
                        dl.Item = new ItemDto
                        {
                            Name = GetFieldString(itemEl, "nameField", "valueField") ?? "",
                            Description = GetFieldString(itemEl, "descriptionField", "valueField")
                        };
                        // SellersItemIdentification / BuyersItemIdentification
                        if (SafeTryGetProperty(itemEl, "sellersItemIdentificationField", out var siiEl)
                            && siiEl.ValueKind == JsonValueKind.Object
                            && SafeTryGetProperty(siiEl, "idField", out var siiId))
                        {
                            // The identification id may be wrapped in an object with valueField or
                            // given directly as a string.
                            dl.Item.SellersItemIdentification = new ItemIdentificationDto
                            {
                                Id = siiId.ValueKind == JsonValueKind.Object ? GetFieldString(siiId, "valueField") : siiId.GetString()
                            };
                        }
                        if (SafeTryGetProperty(itemEl, "buyersItemIdentificationField", out var biiEl)
                            && biiEl.ValueKind == JsonValueKind.Object
                            && SafeTryGetProperty(biiEl, "idField", out var biiId))
                        {
                            dl.Item.BuyersItemIdentification = new ItemIdentificationDto
                            {
                                Id = biiId.ValueKind == JsonValueKind.Object ? GetFieldString(biiId, "valueField") : biiId.GetString()
                            };
                        }
                    }
                    // Her satırın Item ad/kimlik alanlarını dosyaya logla
                    try
                    {
                        // Appends one line per invoice line to a shared debug file on every detail
                        // fetch, inbox or outbox. I/O errors are ignored, so this never affects
                        // the parse.
                        var debugDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
                        System.IO.Directory.CreateDirectory(debugDir);
                        var debugPath = System.IO.Path.Combine(debugDir, "outbox_item_debug.log");
                        // Null values render as empty text, giving for example "[14:03:07]
                        // name='Widget' sellersId='S1' buyersId=''".
                        var debugLine = string.Format("[{0:HH:mm:ss}] name='{1}' sellersId='{2}' buyersId='{3}'\n",
                            DateTime.Now,
                            dl.Item?.Name,
                            dl.Item?.SellersItemIdentification?.Id,
                            dl.Item?.BuyersItemIdentification?.Id);
                        System.IO.File.AppendAllText(debugPath, debugLine);
                    }
                    catch { }
                    // Only the first tax total of a line is used; if the array is empty,
                    // FirstOrDefault yields an Undefined element and no TaxTotal is set.
                    if (SafeTryGetProperty(line, "taxTotalField", out var ltt) && ltt.ValueKind != JsonValueKind.Null && ltt.ValueKind != JsonValueKind.Undefined)
                    {
                        var first = ltt.ValueKind == JsonValueKind.Array
                            ? ltt.EnumerateArray().FirstOrDefault()
                            : ltt;
                        if (first.ValueKind == JsonValueKind.Object)
                        {
                            decimal ltAmt = 0;
                            if (SafeTryGetProperty(first, "taxAmountField", out var ltAmtEl))
                                ltAmt = SafeTryGetProperty(ltAmtEl, "valueField", out var ltV) ? SafeGetDecimal(ltV) : SafeGetDecimal(ltAmtEl);

                            var dlt = new TaxTotalDto { TaxAmount = ltAmt };
                            if (SafeTryGetProperty(first, "taxSubtotalField", out var lSubs))
                            {
                                var subList = lSubs.ValueKind == JsonValueKind.Array ? lSubs.EnumerateArray().ToList() : new List<JsonElement> { lSubs };
                                foreach (var ls in subList)
                                {
                                    // Accepts the percent as a bare number or wrapped in
                                    // valueField; any other form leaves 0.
                                    decimal percent = 0m;
                                    if (SafeTryGetProperty(ls, "percentField", out var pEl))
                                    {
                                        if (pEl.ValueKind == JsonValueKind.Number) percent = pEl.GetDecimal();
                                        else if (pEl.ValueKind == JsonValueKind.Object && SafeTryGetProperty(pEl, "valueField", out var pv) && pv.ValueKind == JsonValueKind.Number)
                                            percent = pv.GetDecimal();
                                    }
                                    // A subtotal without its own amount inherits the line total.
                                    // For example, a line total of 18 and a subtotal lacking
                                    // taxAmountField gives that subtotal 18, whereas
                                    // ParseTaxTotals uses 0 in the same case. The tax category is
                                    // not read at line level.
                                    dlt.TaxSubtotals.Add(new TaxSubtotalDto
                                    {
                                        Percent = percent,
                                        TaxableAmount = SafeTryGetProperty(ls, "taxableAmountField", out var lta) ? SafeGetDecimal(lta) : 0m,
                                        TaxAmount = SafeTryGetProperty(ls, "taxAmountField", out var lsa) ? SafeGetDecimal(lsa) : ltAmt
                                    });
                                }
                            }
                            dl.TaxTotal = dlt;
                        }
                    }

                    // Line-level AllowanceCharge (item-level discount/charge).
                    if (SafeTryGetProperty(line, "allowanceChargeField", out var lac) && lac.ValueKind != JsonValueKind.Null && lac.ValueKind != JsonValueKind.Undefined)
                    {
                        var items = lac.ValueKind == JsonValueKind.Array
                            ? lac.EnumerateArray().ToList()
                            : new List<JsonElement> { lac };
                        var parsed = new System.Collections.Generic.List<AllowanceChargeDto>();
                        foreach (var it in items)
                        {
                            if (it.ValueKind != JsonValueKind.Object) continue;
                            // The indicator is true only when its text equals "true" ignoring
                            // case, which covers the string "true", JSON true and {"valueField":
                            // true}; numbers, null or a missing field give false (an allowance).
                            bool chargeIndicator = false;
                            if (SafeTryGetProperty(it, "chargeIndicatorField", out var lciEl))
                                chargeIndicator = string.Equals(
                                    lciEl.ValueKind == JsonValueKind.Object
                                        ? GetFieldString(lciEl, "valueField")
                                        : lciEl.ValueKind == JsonValueKind.String
                                            ? lciEl.GetString()
                                            : lciEl.ValueKind == JsonValueKind.True
                                                ? "true"
                                                : lciEl.ValueKind == JsonValueKind.False
                                                    ? "false"
                                                    : null,
                                    "true", StringComparison.OrdinalIgnoreCase);
                            decimal amt = 0m;
                            if (SafeTryGetProperty(it, "amountField", out var aE))
                                amt = SafeTryGetProperty(aE, "valueField", out var aV) ? SafeGetDecimal(aV) : SafeGetDecimal(aE);
                            // Multiplier and base stay null when absent, but a present non-numeric
                            // value becomes 0 rather than null.
                            decimal? multiplier = null;
                            if (SafeTryGetProperty(it, "multiplierFactorNumericField", out var mfE))
                                multiplier = SafeTryGetProperty(mfE, "valueField", out var mfV) ? SafeGetDecimal(mfV) : SafeGetDecimal(mfE);
                            decimal? baseAmt = null;
                            if (SafeTryGetProperty(it, "baseAmountField", out var bE))
                                baseAmt = SafeTryGetProperty(bE, "valueField", out var bV) ? SafeGetDecimal(bV) : SafeGetDecimal(bE);

                            parsed.Add(new AllowanceChargeDto
                            {
                                ChargeIndicator = chargeIndicator,
                                Amount = amt,
                                MultiplierFactorNumeric = multiplier,
                                BaseAmount = baseAmt,
                                AllowanceChargeReason = GetFieldString(it, "allowanceChargeReasonField", "valueField")
                            });
                        }
                        if (parsed.Count > 0) dl.AllowanceCharges = parsed;
                    }

                    dto.InvoiceLines.Add(dl);
                }
            }

            // Customer
            if (SafeTryGetProperty(inv, "accountingCustomerPartyField", out var acpEl) &&
                SafeTryGetProperty(acpEl, "partyField", out var partyOut))
            {
                dto.AccountingCustomerParty = new PartyInfoDto { Party = ParsePartyFromField(partyOut) };
            }
            if (SafeTryGetProperty(inv, "buyerCustomerPartyField", out var bcpEl) &&
                SafeTryGetProperty(bcpEl, "partyField", out var buyerPartyOut))
            {
                dto.BuyerCustomerParty = new PartyInfoDto { Party = ParsePartyFromField(buyerPartyOut) };
            }

            // Delivery
            if (SafeTryGetProperty(inv, "deliveryField", out var delArrEl))
            {
                // Only the first delivery entry is read; later ones are ignored.
                var deliveryEl = delArrEl.ValueKind == JsonValueKind.Array
                    ? delArrEl.EnumerateArray().FirstOrDefault()
                    : delArrEl;
                if (deliveryEl.ValueKind == JsonValueKind.Object)
                {
                    var delivery = new DeliveryDto();
                    // Unlike the party postal address, this address is created only when the block
                    // is an object, and it carries only six address parts.
                    if (SafeTryGetProperty(deliveryEl, "deliveryAddressField", out var dAddr) && dAddr.ValueKind == JsonValueKind.Object)
                        delivery.DeliveryAddress = new AddressDto
                        {
                            StreetName = GetFieldString(dAddr, "streetNameField", "valueField"),
                            BuildingName = GetFieldString(dAddr, "buildingNameField", "valueField"),
                            BuildingNumber = GetFieldString(dAddr, "buildingNumberField", "valueField"),
                            CityName = GetFieldString(dAddr, "cityNameField", "valueField"),
                            CitySubdivisionName = GetFieldString(dAddr, "citySubdivisionNameField", "valueField"),
                            PostalZone = GetFieldString(dAddr, "postalZoneField", "valueField")
                        };
                    if (SafeTryGetProperty(deliveryEl, "deliveryPartyField", out var dp) && dp.ValueKind == JsonValueKind.Object)
                        delivery.DeliveryParty = ParsePartyFromField(dp);
                    if (SafeTryGetProperty(deliveryEl, "despatchField", out var disp) && disp.ValueKind == JsonValueKind.Object)
                        delivery.Despatch = new DespatchInfoDto { ActualDespatchDate = GetFieldString(disp, "actualDespatchDateField", "valueField") };

                    dto.Delivery = delivery;
                }
            }

            return dto;
        }
        catch (Exception ex)
        {
            // Hata dosyada kaydedilsin
            try
            {
                // Appends the invoice id, message and stack trace to a shared error file; failures
                // writing it are ignored, so the method still returns null.
                var debugDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
                System.IO.Directory.CreateDirectory(debugDir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(debugDir, "outbox_parse_errors.log"),
                    $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] UUID={uuid}\nError: {ex.Message}\nStack: {ex.StackTrace}\n");
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Accepts a bare number or an object whose valueField is a number; numeric strings such as
    /// "12.50", nulls and arrays all give 0. GetDecimal throws for numbers outside the decimal
    /// range, which surfaces in the caller's catch.
    /// </summary>
    private static decimal SafeGetDecimal(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number) return el.GetDecimal();
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("valueField", out var v) && v.ValueKind == JsonValueKind.Number)
            return v.GetDecimal();
        return 0m;
    }

    /// <summary>
    /// Builds a party from field-style JSON. The name comes from partyNameField and falls back to
    /// the first legal entity's registration name when blank. Identifications whose idField is not
    /// an object, or whose value is blank, are skipped.
    /// </summary>
    private static PartyDto ParsePartyFromField(System.Text.Json.JsonElement partyEl)
    {
        var dto = new PartyDto();
        if (SafeTryGetProperty(partyEl, "partyIdentificationField", out var partyIdEl))
        {
            var idItems = partyIdEl.ValueKind == JsonValueKind.Array
                ? partyIdEl.EnumerateArray().ToList()
                : new System.Collections.Generic.List<System.Text.Json.JsonElement> { partyIdEl };
            dto.PartyIdentifications = new System.Collections.Generic.List<PartyIdentificationDto>();
            foreach (var item in idItems)
            {
                if (SafeTryGetProperty(item, "idField", out var idField) &&
                    idField.ValueKind == JsonValueKind.Object)
                {
                    var val = GetFieldString(idField, "valueField");
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        dto.PartyIdentifications.Add(new PartyIdentificationDto
                        {
                            Id = new IdentificationDto
                            {
                                Value = val,
                                SchemeId = GetFieldString(idField, "schemeIDField", "valueField") ?? GetFieldString(idField, "schemeIDField") ?? "VKN"
                            }
                        });
                    }
                }
            }
        }

        string? partyName = null;
        if (SafeTryGetProperty(partyEl, "partyNameField", out var pnEl))
            partyName = GetFieldString(pnEl, "nameField", "valueField");

        if (string.IsNullOrWhiteSpace(partyName) &&
            SafeTryGetProperty(partyEl, "partyLegalEntityField", out var pleEl))
        {
            var entity = pleEl.ValueKind == JsonValueKind.Array
                ? pleEl.EnumerateArray().FirstOrDefault()
                : pleEl;
            if (entity.ValueKind == JsonValueKind.Object)
                partyName = GetFieldString(entity, "registrationNameField", "valueField");
        }

        if (!string.IsNullOrWhiteSpace(partyName))
            dto.PartyName = new PartyNameDto { Name = partyName };

        // The address is created whenever the property exists, so a null or non-object value
        // yields an address with all parts null.
        if (SafeTryGetProperty(partyEl, "postalAddressField", out var addrEl))
            dto.PostalAddress = new AddressDto
            {
                StreetName = GetFieldString(addrEl, "streetNameField", "valueField"),
                BuildingName = GetFieldString(addrEl, "buildingNameField", "valueField"),
                BuildingNumber = GetFieldString(addrEl, "buildingNumberField", "valueField"),
                BlockName = GetFieldString(addrEl, "blockNameField", "valueField"),
                Room = GetFieldString(addrEl, "roomField", "valueField"),
                CityName = GetFieldString(addrEl, "cityNameField", "valueField"),
                CitySubdivisionName = GetFieldString(addrEl, "citySubdivisionNameField", "valueField"),
                Region = GetFieldString(addrEl, "regionField", "valueField"),
                PostalZone = GetFieldString(addrEl, "postalZoneField", "valueField")
            };

        // Requires both the tax scheme wrapper and its inner taxSchemeField; a missing name
        // becomes an empty string.
        if (SafeTryGetProperty(partyEl, "partyTaxSchemeField", out var taxEl) &&
            SafeTryGetProperty(taxEl, "taxSchemeField", out var tsEl))
            dto.PartyTaxScheme = new PartyTaxSchemeDto
            {
                TaxScheme = new TaxSchemeDto { Name = GetFieldString(tsEl, "nameField", "valueField") ?? "" }
            };

        return dto;
    }

    /// <summary>
    /// PricingExchangeRate / TaxExchangeRate field-style bloğunu DTO'ya çevirir.
    /// Kur bulunamazsa veya sıfır/negatifse null döner.
    /// </summary>
    private static ExchangeRateDto? ParseExchangeRate(System.Text.Json.JsonElement inv, string fieldName)
    {
        // Example: {"calculationRateField":{"valueField":32.5}} gives rate 32.5 and a DTO, while 0
        // or a missing rate returns null. Currency codes and date are read wrapped in valueField
        // first and as plain values second.
        if (!SafeTryGetProperty(inv, fieldName, out var exEl) || exEl.ValueKind != JsonValueKind.Object) return null;
        var rate = SafeTryGetProperty(exEl, "calculationRateField", out var r) ? SafeGetDecimal(r) : 0m;
        if (rate <= 0m) return null;
        return new ExchangeRateDto
        {
            CalculationRate = rate,
            SourceCurrencyCode = GetFieldString(exEl, "sourceCurrencyCodeField", "valueField") ?? GetFieldString(exEl, "sourceCurrencyCodeField"),
            TargetCurrencyCode = GetFieldString(exEl, "targetCurrencyCodeField", "valueField") ?? GetFieldString(exEl, "targetCurrencyCodeField"),
            Date = GetFieldString(exEl, "dateField", "valueField") ?? GetFieldString(exEl, "dateField")
        };
    }

    /// <summary>Tek veya çok olan TaxTotal/WithholdingTaxTotal bloğunu TaxTotalDto listesine dönüştürür.</summary>
    private static System.Collections.Generic.List<TaxTotalDto> ParseTaxTotals(System.Text.Json.JsonElement el)
    {
        var result = new System.Collections.Generic.List<TaxTotalDto>();
        // Null or missing input yields an empty list; callers then keep the DTO's default instead
        // of assigning it.
        if (el.ValueKind == JsonValueKind.Null || el.ValueKind == JsonValueKind.Undefined) return result;

        var items = el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().ToList()
            : new System.Collections.Generic.List<System.Text.Json.JsonElement> { el };

        foreach (var item in items)
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var dto = new TaxTotalDto
            {
                TaxAmount = SafeTryGetProperty(item, "taxAmountField", out var taxAmt) ? SafeGetDecimal(taxAmt) : 0m
            };
            if (SafeTryGetProperty(item, "taxSubtotalField", out var subsEl))
            {
                var subList = subsEl.ValueKind == JsonValueKind.Array
                    ? subsEl.EnumerateArray().ToList()
                    : new System.Collections.Generic.List<System.Text.Json.JsonElement> { subsEl };
                foreach (var s in subList)
                {
                    if (s.ValueKind != JsonValueKind.Object) continue;
                    var sub = new TaxSubtotalDto
                    {
                        TaxableAmount = SafeTryGetProperty(s, "taxableAmountField", out var ta) ? SafeGetDecimal(ta) : 0m,
                        TaxAmount = SafeTryGetProperty(s, "taxAmountField", out var sa) ? SafeGetDecimal(sa) : 0m,
                        Percent = SafeTryGetProperty(s, "percentField", out var p) ? SafeGetDecimal(p) : 0m
                    };
                    // The scheme fields are read only when the category holds an object-valued
                    // taxSchemeField. Id and Name keep the subtotal's existing defaults when not
                    // found, but TaxTypeCode is always overwritten, possibly with null.
                    if (SafeTryGetProperty(s, "taxCategoryField", out var tcEl) && SafeTryGetProperty(tcEl, "taxSchemeField", out var tsEl) && tsEl.ValueKind == JsonValueKind.Object)
                    {
                        sub.TaxCategory.TaxScheme.Id = GetFieldString(tsEl, "idField", "valueField") ?? GetFieldString(tsEl, "idField") ?? sub.TaxCategory.TaxScheme.Id;
                        sub.TaxCategory.TaxScheme.Name = GetFieldString(tsEl, "nameField", "valueField") ?? GetFieldString(tsEl, "nameField") ?? sub.TaxCategory.TaxScheme.Name;
                        sub.TaxCategory.TaxScheme.TaxTypeCode = GetFieldString(tsEl, "taxTypeCodeField", "valueField") ?? GetFieldString(tsEl, "taxTypeCodeField");
                    }
                    dto.TaxSubtotals.Add(sub);
                }
            }
            result.Add(dto);
        }
        return result;
    }

    /// <summary>
    /// JsonElement.TryGetProperty throws on any non-object element, so this guard returns false for
    /// arrays, scalars, null and default elements instead. Name matching stays ordinal and
    /// case-sensitive, unaffected by the serializer's case-insensitive option.
    /// </summary>
    private static bool SafeTryGetProperty(System.Text.Json.JsonElement el, string name, out System.Text.Json.JsonElement value)
    {
        value = default;
        if (el.ValueKind != JsonValueKind.Object) return false;
        return el.TryGetProperty(name, out value);
    }

    /// <summary>
    /// Walks up to three nested property names and returns null as soon as any level is missing or
    /// is not an object. At the final level a JSON string is returned unescaped and any other kind
    /// through ToString, so a number 5 becomes "5" and an object becomes its JSON text.
    /// </summary>
    private static string? GetFieldString(System.Text.Json.JsonElement el, string field1, string? field2 = null, string? field3 = null)
    {
        if (!SafeTryGetProperty(el, field1, out var level1)) return null;
        if (field2 == null) return level1.ValueKind == JsonValueKind.String ? level1.GetString() : level1.ToString();
        if (!SafeTryGetProperty(level1, field2, out var level2)) return null;
        if (field3 == null) return level2.ValueKind == JsonValueKind.String ? level2.GetString() : level2.ToString();
        if (!SafeTryGetProperty(level2, field3, out var level3)) return null;
        return level3.ValueKind == JsonValueKind.String ? level3.GetString() : level3.ToString();
    }

    /// <summary>
    /// Sends the single id as a one-element "invoiceIds" array.
    /// </summary>
    public async Task<InvoiceStatusResponse> QueryOutboxInvoiceStatusAsync(string uuid, CancellationToken cancellationToken = default)
    {
        const string action = "QueryOutboxInvoiceStatus";
        var additionalParams = new Dictionary<string, object?>
        {
            ["invoiceIds"] = new[] { uuid }
        };

        var result = await SendRequestAsync<InvoiceStatusResponse>(action, additionalParams, cancellationToken);
        return result ?? new InvoiceStatusResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Same request shape as the outbox status query, with the inbox action.
    /// </summary>
    public async Task<InvoiceStatusResponse> QueryInboxInvoiceStatusAsync(string uuid, CancellationToken cancellationToken = default)
    {
        const string action = "QueryInboxInvoiceStatus";
        var additionalParams = new Dictionary<string, object?>
        {
            ["invoiceIds"] = new[] { uuid }
        };

        var result = await SendRequestAsync<InvoiceStatusResponse>(action, additionalParams, cancellationToken);
        return result ?? new InvoiceStatusResponse { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    /// <summary>
    /// Expects the PDF as Base64 text in Value.Data. Missing data, or text that fails to decode
    /// (logged), both return null.
    /// </summary>
    public async Task<byte[]?> GetInvoicePdfAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default)
    {
        var action = isInbox ? "GetInboxInvoicePdf" : "GetOutboxInvoicePdf";
        var additionalParams = new Dictionary<string, object?>
        {
            ["invoiceId"] = uuid
        };

        // Exceptions from SendRequestAsync are not caught here and reach the caller.
        var response = await SendRequestAsync<PdfResponse>(action, additionalParams, cancellationToken);
        var base64Data = response?.Value?.Data;
        if (!string.IsNullOrEmpty(base64Data))
        {
            try
            {
                return Convert.FromBase64String(base64Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PDF Base64 decode hatası - UUID: {UUID}", uuid);
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same response type as the PDF call but returns Data as received, without Base64
    /// decoding.
    /// </summary>
    public async Task<string?> GetInvoiceViewAsync(string uuid, bool isInbox = true, CancellationToken cancellationToken = default)
    {
        var action = isInbox ? "GetInboxInvoiceView" : "GetOutboxInvoiceView";
        var additionalParams = new Dictionary<string, object?>
        {
            ["invoiceId"] = uuid
        };

        var response = await SendRequestAsync<PdfResponse>(action, additionalParams, cancellationToken);
        return response?.Value?.Data;
    }

    #endregion

    #region User Operations

    /// <summary>
    /// True only when the call succeeds and Value is true. A failed response gives false, but
    /// transport exceptions propagate since there is no try here.
    /// </summary>
    public async Task<bool> IsEInvoiceUserAsync(string vknTckn, CancellationToken cancellationToken = default)
    {
        const string action = "IsEInvoiceUser";
        var additionalParams = new Dictionary<string, object?>
        {
            ["vknTckn"] = vknTckn
        };

        var result = await SendRequestAsync<BooleanResponse>(action, additionalParams, cancellationToken);
        return result?.IsSucceeded == true && result.Value;
    }

    /// <summary>
    /// Returns only the enabled receiver and sender aliases from QueryTaxpayerAsync; a null result
    /// from a thrown error becomes an empty list.
    /// </summary>
    public async Task<List<UserAlias>> GetUserAliasesAsync(string vknTckn, CancellationToken cancellationToken = default)
    {
        var taxpayer = await QueryTaxpayerAsync(vknTckn, cancellationToken);
        return taxpayer?.Aliases ?? new List<UserAlias>();
    }

    public async Task<List<UserAlias>> GetEInvoiceUsersAsync(CancellationToken cancellationToken = default)
    {
        // Mükellef listesi endpoint'i kaldırıldı, boş liste dönüyoruz
        // Gerekirse QueryTaxpayer endpoint'i üzerinden tek tek sorgulanabilir.
        return new List<UserAlias>();
    }

    /// <summary>
    /// Mükellef bilgilerini sorgular - e-Fatura/e-Arşiv kayıtlı mı?
    /// GetUserAliasses endpoint'ini kullanır (Sadece VKN/TCKN ile sorgulama yapılır).
    /// </summary>
    public async Task<TaxpayerInfo?> QueryTaxpayerAsync(string vknTckn, CancellationToken cancellationToken = default)
    {
        // A null result means the call threw. A non-null result with both flags false means the
        // response was missing or unsuccessful. The action name is sent exactly as written.
        try
        {
            var result = await SendRequestAsync<UserAliasResponse>(
                "GetUserAliasses",
                new Dictionary<string, object?> { ["vknTckn"] = vknTckn },
                cancellationToken);
            
            // Only aliases whose Enabled equals true count. The e-invoice flag comes from the
            // receiver and sender boxes, and the despatch flag only from the despatch boxes.
            if (result?.IsSucceeded == true && result.Value != null)
            {
                var val = result.Value;
                var def = val.Definition;

                // E-Fatura aktif mi? (Alıcı/Gönderici Kutusu)
                bool isEInvoice = val.ReceiverboxAliases?.Any(a => a.Enabled == true) == true ||
                                  val.SenderboxAliases?.Any(a => a.Enabled == true) == true;

                // E-İrsaliye aktif mi? (Alıcı/Gönderici Kutusu)
                bool isEDespatch = val.DespatchReceiverboxAliases?.Any(a => a.Enabled == true) == true ||
                                   val.DespatchSenderboxAliases?.Any(a => a.Enabled == true) == true;

                // Alias listesini doldur (PK ve GB ayrı işaretlenir)
                var aliases = new List<UserAlias>();
                // Despatch aliases are not copied into the list; receiver boxes are tagged "PK"
                // and sender boxes "GB", each carrying the definition title.
                if (val.ReceiverboxAliases != null)
                {
                    foreach (var alias in val.ReceiverboxAliases.Where(x => x.Enabled == true))
                    {
                        aliases.Add(new UserAlias { Alias = alias.Alias, Title = def?.Title, Type = "PK", FirstCreationTime = alias.SystemCreateDate });
                    }
                }
                if (val.SenderboxAliases != null)
                {
                    foreach (var alias in val.SenderboxAliases.Where(x => x.Enabled == true))
                    {
                        aliases.Add(new UserAlias { Alias = alias.Alias, Title = def?.Title, Type = "GB", FirstCreationTime = alias.SystemCreateDate });
                    }
                }

                // The register date and title come from the definition block and stay null when it
                // is absent.
                return new TaxpayerInfo
                {
                    VknTckn = vknTckn,
                    Title = def?.Title,
                    IsEInvoiceUser = isEInvoice,
                    IsEDespatchUser = isEDespatch,
                    EInvoiceRegisterDate = def?.CreateDateUtc,
                    Aliases = aliases
                };
            }
            
            // Sonuç gelmedi veya başarısız oldu ise
            return new TaxpayerInfo { VknTckn = vknTckn, IsEInvoiceUser = false, IsEDespatchUser = false };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into null, so callers
            // cannot tell a network failure from a parse error.
            _logger.LogError(ex, "QueryTaxpayer failed for VKN: {VknTckn}", vknTckn);
            return null;
        }
    }

    #endregion

    #region E-Archive Operations

    /// <summary>
    /// e-Arşiv faturasını "İptal Edildi" (Cancelled) olarak GİB'e ve Gartevia'a bildirir.
    /// </summary>
    public async Task<GarteviaResponse<object>> CancelEArchiveInvoiceAsync(string uuid, CancellationToken cancellationToken = default)
    {
        // Sends the identifier under "uuid" like SendDraft. A null result becomes a failed
        // response, while exceptions propagate.
        const string action = "CancelEArchiveInvoice";
        var additionalParams = new Dictionary<string, object?>
        {
            ["uuid"] = uuid
        };

        var result = await SendRequestAsync<GarteviaResponse<object>>(action, additionalParams, cancellationToken);
        return result ?? new GarteviaResponse<object> { IsSucceeded = false, Message = "API yanıtı alınamadı" };
    }

    #endregion
}
