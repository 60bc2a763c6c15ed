/*
 * Talks to a SOAP e-despatch web service over plain HTTP. It sends delivery notes as UBL
 * DespatchAdvice documents, lists inbox and outbox despatches, queries status, fetches PDF or HTML
 * views and full despatch XML, accepts or rejects received notes, and checks whether a VKN/TCKN is
 * registered. Most operations fill a request model, turn it into a WS-Security envelope with
 * `BuildSoapRequest`, and post it through `SendRequestAsync`, which logs to a VeriGocLog folder
 * and reads the reply with the string-search helpers in `ParseSoapResponse`. The two detail calls
 * post directly, load the reply into an `XDocument` and read lines, vehicle, driver, carrier and
 * party data by local element name, so any namespace prefix works. URL and credentials are re-read
 * on each `_settings` access, while the HttpClient timeout is fixed at construction, and service
 * operations report errors as failed `ServiceResult` values instead of throwing.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Despatch;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gartevia E-İrsaliye (E-Despatch) Service - SOAP over HTTP Implementation
/// URL: https://edespatchws.gartevia.com/DespatchIntegration.svc
/// Dokümanlar: GARTEVIA_EDESPATCH_OPERATION_URLS.md
/// </summary>
public class EDespatchService : IEDespatchService
{
    /// <summary>
    /// Shared by every operation of this instance. The constructor overwrites its timeout, so any
    /// timeout configured where the client was created is replaced by `TimeoutSeconds` from the
    /// settings read at that moment.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Configuration-bound values that are passed through `WithDefaultRow`, together with the
    /// context factory, on every `_settings` read; this class never assigns to them.
    /// </summary>
    private readonly GarteviaSettings _appSettings;
    /// <summary>
    /// Only handed to `WithDefaultRow` by the `_settings` property; no method in this class opens a
    /// context itself.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    // Her okumada Entegratör Ayarları'nın varsayılan satırı, yoksa appsettings.
    private GarteviaSettings _settings => _appSettings.WithDefaultRow(_contextFactory);
    private readonly ILogger<EDespatchService> _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    public EDespatchService(
        HttpClient httpClient,
        IOptions<GarteviaSettings> settings,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<EDespatchService> logger)
    {
        _httpClient = httpClient;
        _appSettings = settings.Value;
        _contextFactory = contextFactory;
        _logger = logger;

        // The injected `HttpClient` is reconfigured here. Every post goes to the current
        // `DespatchUrl`, so all SOAP actions share it.
        _httpClient.BaseAddress = new Uri(_settings.DespatchUrl);
        // Fixed for the life of this instance: later changes to `TimeoutSeconds` are not picked
        // up, unlike URL and credentials, which are re-read per call. HttpClient refuses changes
        // to Timeout and BaseAddress once it has sent a request, so these assignments must stay
        // ahead of any call.
        _httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }

    #region Connection

    /// <summary>
    /// Checks connectivity by running a real inbox list query for today with page size 1. Success
    /// means the post got an HTTP success status and the reply held a result element not flagged
    /// `IsSucceded="false"`; an empty inbox still counts as success.
    /// </summary>
    public async Task<ServiceResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Page size 1 keeps the reply small; only the success flag of this call is used, never
            // its items.
            var result = await GetInboxDespatchesAsync(
                startDate: DateTime.Today,
                endDate: DateTime.Today,
                pageIndex: 0,
                pageSize: 1,
                despatchNumbers: null,
                cancellationToken);

            // The list call's error code is dropped here; only its message reaches the caller.
            return result.IsSuccess
                ? ServiceResult.Success("E-İrsaliye bağlantısı başarılı")
                : ServiceResult.Failure(result.Message ?? "Bağlantı hatası");
        }
        catch (Exception ex)
        {
            // Only exceptions that escape the list call land here, since the list methods already
            // turn their own errors into failed results.
            _logger.LogError(ex, "E-İrsaliye bağlantı testi başarısız");
            return ServiceResult.Failure($"Bağlantı hatası: {ex.Message}");
        }
    }

    #endregion

    #region Outbox Operations (Gönderilen İrsaliyeler)

    /// <summary>
    /// Builds the DTO with `ConvertToDto` and hands it to `SendDespatchDtoAsync`. With no lines,
    /// the advice carries no DespatchLine elements at all; conversion errors end in the catch
    /// below, tagged with the note's UUID.
    /// </summary>
    public async Task<ServiceResult<EDespatchSendResult>> SendDespatchAsync(
        EDeliveryNote despatch,
        IReadOnlyList<DespatchLineInput>? lines = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Conversion reads `_settings` for the company VKN and name, so the supplier party
            // reflects the settings current at this moment.
            var despatchDto = ConvertToDto(despatch, lines);
            return await SendDespatchDtoAsync(despatchDto, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "E-İrsaliye gönderilirken hata: {UUID}", despatch.UUID);
            return ServiceResult<EDespatchSendResult>.Failure($"İrsaliye gönderme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends notes one at a time in input order, awaiting each before the next, and returns success
    /// whenever the loop completes. Per-note failures are kept as entries holding the note's UUID
    /// and number, the failure message and StatusCode 500, so callers must inspect every entry; an
    /// empty input gives an empty list.
    /// </summary>
    public async Task<ServiceResult<List<EDespatchSendResult>>> SendDespatchesAsync(
        IEnumerable<EDeliveryNote> despatches,
        CancellationToken cancellationToken = default)
    {
        var results = new List<EDespatchSendResult>();

        foreach (var despatch in despatches)
        {
            // No line inputs are passed, so advices sent through this batch path have no
            // DespatchLine elements.
            var result = await SendDespatchAsync(despatch, null, cancellationToken);
            // A success without data is treated like a failure and recorded with StatusCode 500
            // and the result message.
            if (result.IsSuccess && result.Data != null)
            {
                results.Add(result.Data);
            }
            else
            {
                results.Add(new EDespatchSendResult
                {
                    Uuid = despatch.UUID,
                    DespatchNumber = despatch.NoteNumber,
                    ErrorMessage = result.Message,
                    StatusCode = 500
                });
            }
        }

        return ServiceResult<List<EDespatchSendResult>>.Success(results);
    }

    /// <summary>
    /// Wraps a single DTO in the request and posts it as `SendDespatch`. `BuildSoapRequest`
    /// serialises it into the envelope through `AppendDespatchAdviceXml`, so the DTO must already
    /// hold everything the advice needs.
    /// </summary>
    public async Task<ServiceResult<EDespatchSendResult>> SendDespatchDtoAsync(
        DespatchDto despatch,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Credentials are copied from `_settings` into the request; `BuildSoapRequest` reads
            // them from here, not from the settings.
            var request = new GarteviaRequest
            {
                Action = "SendDespatch",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Despatches = new List<DespatchDto> { despatch }
                }
            };

            // For this action the generic parser produces its status object, so whether `Data`
            // arrives typed depends on how that object relates to `SendDespatchResponse`.
            var result = await SendRequestAsync<SendDespatchResponse>("SendDespatch", request, cancellationToken);

            if (!result.IsSuccess)
            {
                // Transport, SOAP fault and `IsSucceded="false"` failures all arrive here with the
                // service message, and with the HTTP status name as error code where there was
                // one.
                return ServiceResult<EDespatchSendResult>.Failure(result.Message ?? "İrsaliye gönderilemedi", result.ErrorCode);
            }

            // When the reply data is missing or not a `SendDespatchResponse`, `SendRequestAsync`
            // returns success with null data and every field falls back. UUID and number come from
            // the DTO that was sent, status becomes "SENT" and the code 200.
            var sendResult = new EDespatchSendResult
            {
                Uuid = result.Data?.Uuid ?? despatch.Uuid,
                DespatchNumber = result.Data?.DespatchNumber ?? despatch.Id,
                EnvelopeId = result.Data?.EnvelopeId,
                Status = result.Data?.Status ?? "SENT",
                StatusCode = result.Data?.StatusCode ?? 200
            };

            _logger.LogInformation("E-İrsaliye başarıyla gönderildi: {UUID}, No: {Number}", sendResult.Uuid, sendResult.DespatchNumber);
            return ServiceResult<EDespatchSendResult>.Success(sendResult, "İrsaliye başarıyla gönderildi");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "E-İrsaliye DTO gönderilirken hata");
            return ServiceResult<EDespatchSendResult>.Failure($"İrsaliye gönderme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Thin wrapper over the paged call that drops the paging totals. The paged method only reports
    /// success together with a page object, so `Data!` is non-null in the success branch.
    /// </summary>
    public async Task<ServiceResult<List<EDespatchSummary>>> GetInboxDespatchesAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        IEnumerable<string>? despatchNumbers = null,
        CancellationToken cancellationToken = default)
    {
        // Arguments are passed through unchanged, including the default page size of 100.
        var result = await GetInboxDespatchesPagedAsync(
            startDate,
            endDate,
            pageIndex,
            pageSize,
            despatchNumbers,
            cancellationToken);

        return result.IsSuccess
            ? ServiceResult<List<EDespatchSummary>>.Success(result.Data!.Items)
            : ServiceResult<List<EDespatchSummary>>.Failure(result.Message ?? "İrsaliye listesi alınamadı", result.ErrorCode);
    }

    /// <summary>
    /// Tarih aralığındaki gelen irsaliyeleri sayfalar halinde getirir.
    /// PageIndex 0 tabanlıdır.
    /// </summary>
    public async Task<ServiceResult<EDespatchPage>> GetInboxDespatchesPagedAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        IEnumerable<string>? despatchNumbers = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Dates are sent as yyyy-MM-dd text, and a null bound leaves out the matching
            // ExecutionStartDate or ExecutionEndDate element. Blank despatch numbers are dropped
            // here and again when the body is written, and a null sequence sends no number filter.
            var request = new GarteviaRequest
            {
                Action = "GetInboxDespatchList",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    StartDate = startDate?.ToString("yyyy-MM-dd"),
                    EndDate = endDate?.ToString("yyyy-MM-dd"),
                    PageIndex = pageIndex,
                    PageSize = pageSize,
                    DespatchNumbers = despatchNumbers?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
                }
            };

            // For list actions `ParseSoapResponse` builds a `DespatchListResponse` only when the
            // result content has `<Items>` or `<Value`. An empty or nil result falls through to
            // the status parser, the typed check fails, and `Data` is null here.
            var result = await SendRequestAsync<DespatchListResponse>("GetInboxDespatchList", request, cancellationToken);

            if (!result.IsSuccess)
            {
                // Failures keep the error code from `SendRequestAsync`, for example TIMEOUT or
                // CONNECTION_ERROR.
                return ServiceResult<EDespatchPage>.Failure(
                    result.Message ?? "İrsaliye listesi alınamadı",
                    result.ErrorCode);
            }

            // Null data becomes a page with zero counts and an empty item list; PageIndex then
            // echoes the requested index while PageSize falls to 0. The inbox view fills the
            // target fields from the sender properties, which the parser fills from the same
            // TargetTcknVkn and TargetTitle elements as the receiver ones.
            var page = new EDespatchPage
            {
                TotalCount = result.Data?.TotalCount ?? 0,
                TotalPages = result.Data?.TotalPages ?? 0,
                PageIndex = result.Data?.PageIndex ?? pageIndex,
                PageSize = result.Data?.PageSize ?? 0,
                Items = result.Data?.Despatches?.Select(d => new EDespatchSummary
                {
                    Uuid = d.Uuid,
                    DespatchNumber = d.DespatchNumber,
                    DespatchDate = d.DespatchDate,
                    DespatchType = d.DespatchType,
                    TargetVknTckn = d.SenderVknTckn,
                    TargetTitle = d.SenderTitle,
                    Status = d.Status,
                    StatusCode = d.StatusCode,
                    EnvelopeId = d.EnvelopeId,
                    VehiclePlate = d.VehiclePlate,
                    DriverName = d.DriverName
                }).ToList() ?? new List<EDespatchSummary>()
            };

            return ServiceResult<EDespatchPage>.Success(page);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gelen irsaliye listesi alınırken hata");
            return ServiceResult<EDespatchPage>.Failure($"Liste alma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Same unwrapping as the inbox wrapper, keeping only the items of the requested page.
    /// </summary>
    public async Task<ServiceResult<List<EDespatchSummary>>> GetOutboxDespatchesAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        IEnumerable<string>? despatchNumbers = null,
        CancellationToken cancellationToken = default)
    {
        var result = await GetOutboxDespatchesPagedAsync(
            startDate,
            endDate,
            pageIndex,
            pageSize,
            despatchNumbers,
            cancellationToken);

        return result.IsSuccess
            ? ServiceResult<List<EDespatchSummary>>.Success(result.Data!.Items)
            : ServiceResult<List<EDespatchSummary>>.Failure(result.Message ?? "İrsaliye listesi alınamadı", result.ErrorCode);
    }

    /// <summary>
    /// Tarih aralığındaki giden irsaliyeleri sayfalar halinde getirir.
    /// </summary>
    public async Task<ServiceResult<EDespatchPage>> GetOutboxDespatchesPagedAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int pageIndex = 0,
        int pageSize = 100,
        IEnumerable<string>? despatchNumbers = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same request shape as the inbox list. `BuildSoapRequest` marks this action with
            // `IsOnlyNewReceiptAdvice="false"` instead of the inbox flag, because it compares the
            // action name to the inbox list name only.
            var request = new GarteviaRequest
            {
                Action = "GetOutboxDespatchList",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    StartDate = startDate?.ToString("yyyy-MM-dd"),
                    EndDate = endDate?.ToString("yyyy-MM-dd"),
                    PageIndex = pageIndex,
                    PageSize = pageSize,
                    DespatchNumbers = despatchNumbers?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
                }
            };

            // The parsing rules are shared with the inbox list, so an empty outbox also yields
            // null data and an empty page.
            var result = await SendRequestAsync<DespatchListResponse>("GetOutboxDespatchList", request, cancellationToken);

            if (!result.IsSuccess)
            {
                return ServiceResult<EDespatchPage>.Failure(
                    result.Message ?? "İrsaliye listesi alınamadı",
                    result.ErrorCode);
            }

            // Unlike the inbox page, this mapping copies the envelope id into `EnvelopeIdentifier`
            // as well. It also carries `CreatedDate` and `ActualDespatchDate`, which the parser
            // fills from CreateDateUtc or CreateDate and from ActualDespatchDate.
            var page = new EDespatchPage
            {
                TotalCount = result.Data?.TotalCount ?? 0,
                TotalPages = result.Data?.TotalPages ?? 0,
                PageIndex = result.Data?.PageIndex ?? pageIndex,
                PageSize = result.Data?.PageSize ?? 0,
                Items = result.Data?.Despatches?.Select(d => new EDespatchSummary
                {
                    Uuid = d.Uuid,
                    DespatchNumber = d.DespatchNumber,
                    DespatchDate = d.DespatchDate,
                    DespatchType = d.DespatchType,
                    TargetVknTckn = d.ReceiverVknTckn,
                    TargetTitle = d.ReceiverTitle,
                    Status = d.Status,
                    StatusCode = d.StatusCode,
                    EnvelopeId = d.EnvelopeId,
                    EnvelopeIdentifier = d.EnvelopeId,
                    VehiclePlate = d.VehiclePlate,
                    DriverName = d.DriverName,
                    CreatedDate = d.CreatedDate,
                    ActualDespatchDate = d.ActualDespatchDate
                }).ToList() ?? new List<EDespatchSummary>()
            };

            return ServiceResult<EDespatchPage>.Success(page);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Giden irsaliye listesi alınırken hata");
            return ServiceResult<EDespatchPage>.Failure($"Liste alma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Queries one sent despatch by UUID. The body carries the UUID as a one-element `despatchIds`
    /// array, because this action is neither a list, a send, nor a single-id action.
    /// </summary>
    public async Task<ServiceResult<EDespatchStatusResult>> QueryOutboxStatusAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GarteviaRequest
            {
                Action = "QueryOutboxDespatchStatus",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            // The parser's fallback branch builds the status object for this action, so `Data` is
            // typed whenever the reply reaches that branch.
            var result = await SendRequestAsync<DespatchStatusResponse>("QueryOutboxDespatchStatus", request, cancellationToken);

            // The returned result always carries the queried UUID, even when the reply omits it.
            var statusResult = new EDespatchStatusResult
            {
                Uuid = uuid
            };

            // Unlike the inbox query, a successful call whose data cannot be read still returns
            // success. The status text then carries the service message or "Sorgulandı".
            if (result.IsSuccess && result.Data != null)
            {
                // These values come from the generic status parser. Status may end with " (ID:
                // …)", the description may end with an envelope status in brackets, and
                // GibResponseDescription is replaced by the joined log lines when the reply has
                // Logs elements.
                statusResult.Status = result.Data.Status;
                statusResult.StatusCode = result.Data.StatusCode;
                statusResult.StatusDescription = result.Data.StatusDescription;
                statusResult.EnvelopeId = result.Data.EnvelopeId;
                statusResult.ResponseDate = result.Data.ResponseDate;
                statusResult.GibResponseCode = result.Data.GibResponseCode;
                statusResult.GibResponseDescription = result.Data.GibResponseDescription;
            }
            else if (!result.IsSuccess)
            {
                // Errors keep the code from the transport layer, such as an HTTP status name or
                // TIMEOUT.
                return ServiceResult<EDespatchStatusResult>.Failure(result.Message ?? "Durum sorgulanamadı", result.ErrorCode);
            }
            else
            {
                // API parse edilemiyorsa genel bir durum dön
                statusResult.Status = result.Message ?? "Sorgulandı";
                statusResult.StatusDescription = result.IsSuccess ? "Kayıt bulundu" : (result.Message ?? "Bilinmiyor");
            }

            return ServiceResult<EDespatchStatusResult>.Success(statusResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Giden irsaliye durumu sorgulanırken hata: {UUID}", uuid);
            return ServiceResult<EDespatchStatusResult>.Failure($"Durum sorgulama hatası: {ex.Message}");
        }
    }

    #endregion

    #region Inbox Operations (Alınan İrsaliyeler)

    /// <summary>
    /// Same request as the outbox query under the inbox action name. A success without readable
    /// data returns a result whose fields other than Uuid are all null, rather than a made-up
    /// status.
    /// </summary>
    public async Task<ServiceResult<EDespatchStatusResult>> QueryInboxStatusAsync(
        string uuid,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GarteviaRequest
            {
                Action = "QueryInboxDespatchStatus",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            var result = await SendRequestAsync<DespatchStatusResponse>("QueryInboxDespatchStatus", request, cancellationToken);

            if (!result.IsSuccess)
            {
                // As in the outbox query, an `IsSucceded="false"` reply arrives here with the
                // service's Message attribute as text.
                return ServiceResult<EDespatchStatusResult>.Failure(result.Message ?? "Durum sorgulanamadı", result.ErrorCode);
            }

            return ServiceResult<EDespatchStatusResult>.Success(new EDespatchStatusResult
            {
                Uuid = uuid,
                Status = result.Data?.Status,
                StatusCode = result.Data?.StatusCode,
                StatusDescription = result.Data?.StatusDescription,
                EnvelopeId = result.Data?.EnvelopeId,
                ResponseDate = result.Data?.ResponseDate,
                GibResponseCode = result.Data?.GibResponseCode,
                GibResponseDescription = result.Data?.GibResponseDescription
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gelen irsaliye durumu sorgulanırken hata: {UUID}", uuid);
            return ServiceResult<EDespatchStatusResult>.Failure($"Durum sorgulama hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Picks the inbox or outbox PDF action. The parser returns the text of the first `Data` or
    /// `Content` element, or else `Html` or `View`, and that text is decoded here as Base64.
    /// </summary>
    public async Task<ServiceResult<byte[]>> GetDespatchPdfAsync(
        string uuid,
        bool isInbox = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The same operation name is used for the SOAPAction header, the body element and the
            // expected result tag, so it must match the service's operation name exactly.
            var operation = isInbox ? "GetInboxDespatchPdf" : "GetOutboxDespatchPdf";
            var request = new GarteviaRequest
            {
                Action = operation,
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            var result = await SendRequestAsync<string>(operation, request, cancellationToken);

            // Null or empty text covers both a reply without any of those elements, where the
            // typed check fails and yields null, and an empty element.
            if (!result.IsSuccess || string.IsNullOrEmpty(result.Data))
            {
                return ServiceResult<byte[]>.Failure(result.Message ?? "PDF alınamadı", result.ErrorCode);
            }

            // Text that is not valid Base64 makes Convert.FromBase64String throw FormatException,
            // which the catch below turns into a failure.
            return ServiceResult<byte[]>.Success(Convert.FromBase64String(result.Data));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İrsaliye PDF alınırken hata: {UUID}", uuid);
            return ServiceResult<byte[]>.Failure($"PDF alma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the string the parser extracts without decoding it. Which of Data, Content, Html or
    /// View supplies it depends on which is found first in that order.
    /// </summary>
    public async Task<ServiceResult<string>> GetDespatchViewAsync(
        string uuid,
        bool isInbox = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Action names contain "View", which is what sends the UUID as a single `despatchId`
            // element in the body.
            var operation = isInbox ? "GetInboxDespatchView" : "GetOutboxDespatchView";
            var request = new GarteviaRequest
            {
                Action = operation,
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            var result = await SendRequestAsync<string>(operation, request, cancellationToken);

            // An empty view is reported as a failure rather than as an empty successful result.
            if (!result.IsSuccess || string.IsNullOrEmpty(result.Data))
            {
                return ServiceResult<string>.Failure(result.Message ?? "Görünüm alınamadı", result.ErrorCode);
            }

            return ServiceResult<string>.Success(result.Data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İrsaliye görünümü alınırken hata: {UUID}", uuid);
            return ServiceResult<string>.Failure($"Görünüm alma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Reuses the detail call with its default `writeSoapLog = true`, so every line request writes
    /// a SOAP log file. Only the failure message is passed on; the detail error code is dropped.
    /// </summary>
    public async Task<ServiceResult<List<IncomingLineItem>>> GetInboxDespatchLinesAsync(string uuid, CancellationToken cancellationToken = default)
    {
        var detailResult = await GetInboxDespatchDetailAsync(uuid, cancellationToken);
        return detailResult.IsSuccess && detailResult.Data != null
            ? ServiceResult<List<IncomingLineItem>>.Success(detailResult.Data.Lines)
            : ServiceResult<List<IncomingLineItem>>.Failure(detailResult.Message ?? "İrsaliye kalem hatası");
    }

    /// <summary>
    /// Gelen (alınan) irsaliyenin kalemlerini ve araç/şoför bilgilerini GetInboxDespatch üzerinden getirir.
    /// writeSoapLog=true iken tam SOAP istek/yanıtı VeriGocLog'a yazılır (manuel işaretleme alanları için).
    /// </summary>
    public async Task<ServiceResult<EDespatchDetail>> GetInboxDespatchDetailAsync(string uuid, CancellationToken cancellationToken = default, bool writeSoapLog = true)
    {
        try
        {
            // Does not go through `SendRequestAsync`. The reply is a full despatch document, so it
            // is posted directly and parsed as XML below rather than by the string-search parser.
            // The body carries the UUID as a single `despatchId` element.
            var request = new GarteviaRequest
            {
                Action = "GetInboxDespatch",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            // SOAP Body (GARTEVIA_EDESPATCH_OPERATION_URLS.md Section 5.8)
            var soapRequest = BuildSoapRequest("GetInboxDespatch", request);
            var httpContent = new StringContent(soapRequest, Encoding.UTF8, "text/xml");
            // Same header form that `SendRequestAsync` builds from the action name.
            httpContent.Headers.Add("SOAPAction", "http://tempuri.org/IDespatchIntegration/GetInboxDespatch");

            // Posts to the absolute URL read now, so a changed URL setting takes effect without
            // rebuilding the client.
            var httpResponse = await _httpClient.PostAsync(_settings.DespatchUrl, httpContent, cancellationToken);
            // The body is read before the status check so it can be logged even for failed calls.
            var responseContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

            // HTTP hata durumunda veya writeSoapLog açıksa istek/yanıtı dosyaya yaz.
            if (writeSoapLog || !httpResponse.IsSuccessStatusCode)
            {
                // Folder and file errors are ignored, so an unwritable folder does not change the
                // outcome. The password is masked before writing, and the file name uses local
                // time to the second.
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
                try { Directory.CreateDirectory(logDir); } catch { }
                var logFile = Path.Combine(logDir, $"soap_GetInboxDespatch_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                try
                {
                    File.WriteAllText(logFile,
                        $"=== REQUEST ===\n{MaskPassword(soapRequest)}\n\n=== RESPONSE ===\nStatus: {httpResponse.StatusCode}\n\n{responseContent}");
                }
                catch { }
            }

            // Checked after logging, so failed calls still leave their request and response on
            // disk; a fault body is not inspected on this path.
            if (!httpResponse.IsSuccessStatusCode)
            {
                return ServiceResult<EDespatchDetail>.Failure($"SOAP hatası: {httpResponse.StatusCode}");
            }

            XDocument doc;
            try
            {
                // A body that is not XML, even with a success status, is reported as a parse
                // failure instead of throwing.
                doc = XDocument.Parse(responseContent);
            }
            catch (Exception xmlEx)
            {
                _logger.LogError(xmlEx, "GetInboxDespatch yanıtı XML olarak çözümlenemedi - UUID: {UUID}", uuid);
                return ServiceResult<EDespatchDetail>.Failure("İrsaliye detayı çözümlenemedi (geçersiz XML).");
            }

            // Sonuç içindeki IsSucceded / Message alanlarını oku; false ise hatayı döndür
            var resultCarrier = doc.Descendants().FirstOrDefault(e => e.Attributes().Any(a => a.Name.LocalName == "IsSucceded"));
            // Takes the first element anywhere in the document that carries an IsSucceded
            // attribute, matched by local name. With no such element the value is null and the
            // reply is treated as successful.
            var isSucceeded = resultCarrier?.Attributes().FirstOrDefault(a => a.Name.LocalName == "IsSucceded")?.Value;
            if (string.Equals(isSucceeded, "false", StringComparison.OrdinalIgnoreCase))
            {
                // Prefers a Message attribute on that same element, then the first Message or
                // ErrorMessage element below it; when neither exists a generic text is used in the
                // failure.
                var faultMsg = resultCarrier?.Attributes().FirstOrDefault(a => a.Name.LocalName == "Message")?.Value
                               ?? resultCarrier?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message" || e.Name.LocalName == "ErrorMessage")?.Value?.Trim();
                _logger.LogWarning("GetInboxDespatch IsSucceded=false - UUID: {UUID}, Mesaj: {Msg}", uuid, faultMsg);
                return ServiceResult<EDespatchDetail>.Failure($"İrsaliye detayı alınamadı: {faultMsg ?? "servis başarısız döndü"}");
            }

            // Detail parsing runs only on a successful reply. Missing parts become null fields or
            // an empty line list rather than failures.
            var (plate, trailerPlate, extraTrailer, driver, tcNo, carrier, carrierVkn) = ParseDespatchVehicle(doc);
            return ServiceResult<EDespatchDetail>.Success(new EDespatchDetail
            {
                Lines = ParseDespatchLines(doc),
                VehiclePlate = plate,
                TrailerPlate = trailerPlate,
                ExtraTrailerPlates = extraTrailer,
                DriverName = driver,
                DriverTcNo = tcNo,
                CarrierName = carrier,
                CarrierVkn = carrierVkn
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetInboxDespatchDetail hatası - UUID: {UUID}", uuid);
            return ServiceResult<EDespatchDetail>.Failure($"İrsaliye detay hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Gönderilen (giden) irsaliyenin kalemlerini GetOutboxDespatch üzerinden getirir.
    /// GetInboxDespatch yanıtı için yazılan parser birebir kullanılır.
    /// writeSoapLog=true iken tam SOAP istek/yanıtı VeriGocLog'a yazılır.
    /// </summary>
    public async Task<ServiceResult<EDespatchDetail>> GetOutboxDespatchDetailAsync(string uuid, CancellationToken cancellationToken = default, bool writeSoapLog = true)
    {
        // Same flow as the inbox detail under the outbox action. It adds receiver identity, sender
        // name and both party addresses, read from the same parsed document.
        try
        {
            var request = new GarteviaRequest
            {
                Action = "GetOutboxDespatch",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo { Username = _settings.Username, Password = _settings.Password },
                    Uuid = uuid
                }
            };

            // The action name contains neither "List" nor "Pdf", so `BuildSoapRequest` matches it
            // by exact name to write a single `despatchId`.
            var soapRequest = BuildSoapRequest("GetOutboxDespatch", request);
            var httpContent = new StringContent(soapRequest, Encoding.UTF8, "text/xml");
            httpContent.Headers.Add("SOAPAction", "http://tempuri.org/IDespatchIntegration/GetOutboxDespatch");

            var httpResponse = await _httpClient.PostAsync(_settings.DespatchUrl, httpContent, cancellationToken);
            var responseContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

            // Same logging rule as the inbox detail: logged when asked or on HTTP failure, with
            // the password masked.
            if (writeSoapLog || !httpResponse.IsSuccessStatusCode)
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
                try { Directory.CreateDirectory(logDir); } catch { }
                var logFile = Path.Combine(logDir, $"soap_GetOutboxDespatch_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                try
                {
                    File.WriteAllText(logFile,
                        $"=== REQUEST ===\n{MaskPassword(soapRequest)}\n\n=== RESPONSE ===\nStatus: {httpResponse.StatusCode}\n\n{responseContent}");
                }
                catch { }
            }

            if (!httpResponse.IsSuccessStatusCode)
            {
                return ServiceResult<EDespatchDetail>.Failure($"SOAP hatası: {httpResponse.StatusCode}");
            }

            XDocument doc;
            try
            {
                doc = XDocument.Parse(responseContent);
            }
            catch (Exception xmlEx)
            {
                _logger.LogError(xmlEx, "GetOutboxDespatch yanıtı XML olarak çözümlenemedi - UUID: {UUID}", uuid);
                return ServiceResult<EDespatchDetail>.Failure("İrsaliye detayı çözümlenemedi (geçersiz XML).");
            }

            // IsSucceded / Message kontrolü (GetInboxDespatchDetailAsync ile aynı desen)
            var resultCarrier = doc.Descendants().FirstOrDefault(e => e.Attributes().Any(a => a.Name.LocalName == "IsSucceded"));
            var isSucceeded = resultCarrier?.Attributes().FirstOrDefault(a => a.Name.LocalName == "IsSucceded")?.Value;
            if (string.Equals(isSucceeded, "false", StringComparison.OrdinalIgnoreCase))
            {
                var faultMsg = resultCarrier?.Attributes().FirstOrDefault(a => a.Name.LocalName == "Message")?.Value
                               ?? resultCarrier?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message" || e.Name.LocalName == "ErrorMessage")?.Value?.Trim();
                _logger.LogWarning("GetOutboxDespatch IsSucceded=false - UUID: {UUID}, Mesaj: {Msg}", uuid, faultMsg);
                return ServiceResult<EDespatchDetail>.Failure($"İrsaliye detayı alınamadı: {faultMsg ?? "servis başarısız döndü"}");
            }

            // Each parser reads the parsed document on its own and none depends on another's
            // result, so their order does not matter.
            var (plate, trailerPlate, extraTrailer, driver, tcNo, carrier, carrierVkn) = ParseDespatchVehicle(doc);
            // Receiver identity comes from DeliveryCustomerParty; an absent party gives null VKN
            // and name, not a failure.
            var (receiverVkn, receiverName) = ParseDespatchReceiver(doc);
            var senderName = ParseDespatchSenderName(doc);
            // Addresses are flattened to one line each; the country is not part of the text.
            var (senderAddress, receiverAddress) = ParseDespatchPartyAddresses(doc);
            return ServiceResult<EDespatchDetail>.Success(new EDespatchDetail
            {
                Lines = ParseDespatchLines(doc),
                VehiclePlate = plate,
                TrailerPlate = trailerPlate,
                ExtraTrailerPlates = extraTrailer,
                DriverName = driver,
                DriverTcNo = tcNo,
                CarrierName = carrier,
                CarrierVkn = carrierVkn,
                ReceiverVkn = receiverVkn,
                ReceiverName = receiverName,
                SenderName = senderName,
                SenderAddressText = senderAddress,
                ReceiverAddressText = receiverAddress
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetOutboxDespatchDetail hatası - UUID: {UUID}", uuid);
            return ServiceResult<EDespatchDetail>.Failure($"İrsaliye detay hatası: {ex.Message}");
        }
    }

    /// <summary>SOAP yanıtındaki (namespace-bağımsız) DespatchLine elemanlarını IncomingLineItem'lara dönüştürür.</summary>
    private static List<IncomingLineItem> ParseDespatchLines(XDocument doc)
    {
        // Line numbers follow document order from 1 and ignore any ID element in the reply, so
        // they reflect position, not the sender's own numbering.
        var list = new List<IncomingLineItem>();
        var lineNo = 1;
        foreach (var line in doc.Descendants().Where(e => e.Name.LocalName == "DespatchLine"))
        {
            // DeliveredQuantity wins over Quantity, and only direct children of the line are
            // searched.
            var qty = line.Elements().FirstOrDefault(e => e.Name.LocalName == "DeliveredQuantity")
                      ?? line.Elements().FirstOrDefault(e => e.Name.LocalName == "Quantity");
            // Defaults used when the line has no quantity element: quantity 0 and unit C62.
            decimal quantity = 0;
            var unit = "C62";
            if (qty != null)
            {
                // NumberStyles.Any with the invariant culture accepts text such as "1,250.5" and
                // reads it as 1250.5. Unparsable text leaves quantity at 0, because TryParse sets
                // its out value to zero on failure.
                decimal.TryParse(qty.Value?.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out quantity);
                // The unit comes from the quantity element's unitCode attribute; a missing or
                // blank attribute keeps C62.
                var unitCode = qty.Attributes().FirstOrDefault(a => a.Name.LocalName == "unitCode")?.Value;
                if (!string.IsNullOrWhiteSpace(unitCode))
                {
                    unit = unitCode;
                }
            }

            // Name and the seller and buyer codes are read from the line's direct Item child. A
            // missing Item gives empty codes and, below, a placeholder name.
            var item = line.Elements().FirstOrDefault(e => e.Name.LocalName == "Item");
            var productName = item?.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim() ?? "";
            var sellerCode = item?.Elements().FirstOrDefault(e => e.Name.LocalName == "SellersItemIdentification")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value?.Trim() ?? "";
            var buyerCode = item?.Elements().FirstOrDefault(e => e.Name.LocalName == "BuyersItemIdentification")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value?.Trim() ?? "";
            var note = line.Elements().FirstOrDefault(e => e.Name.LocalName == "Note")?.Value?.Trim();

            // Blank names get a positional placeholder, for example "Kalem 3" for the third line,
            // so every item has a display name.
            if (string.IsNullOrWhiteSpace(productName))
            {
                productName = $"Kalem {lineNo}";
            }

            // The counter is post-incremented here, so it advances only for lines actually added
            // and stays equal to the list position.
            list.Add(new IncomingLineItem
            {
                LineNumber = lineNo++,
                SellerProductCode = sellerCode,
                BuyerProductCode = buyerCode,
                ProductName = productName,
                LineNote = note,
                Quantity = quantity,
                UnitCode = unit
            });
        }

        return list;
    }

    /// <summary>
    /// SOAP yanıtındaki plaka/sürücü bilgilerini namespace'siz parse eder.
    /// Dönüş: (plaka, dorse, ek dorseler, sürücü adı, sürücü TC, taşıyıcı adı, taşıyıcı VKN).
    /// </summary>
    private static (string? Plate, string? TrailerPlate, List<string>? ExtraTrailerPlates, string? DriverName, string? DriverTcNo, string? CarrierName, string? CarrierVkn) ParseDespatchVehicle(XDocument doc)
    {
        // LicensePlateID is searched anywhere in the document, so a plate from any block can be
        // picked up.
        var allPlateElements = doc.Descendants().Where(e => e.Name.LocalName == "LicensePlateID").ToList();
        // Çekici plakayı: PLAKA şemalı eleman, yoksa yedek olarak ilkini al
        var plateElement = allPlateElements.FirstOrDefault(e => GetSchemeId(e) == "PLAKA") ?? allPlateElements.FirstOrDefault();
        // With no LicensePlateID element the plate is null, and below no trailer is removed as a
        // duplicate of it.
        var plate = plateElement?.Value;

        // Primary trailer source: ID elements directly under TransportEquipment whose schemeID,
        // trimmed and upper-cased, is DORSEPLAKA.
        var trailerElements = doc.Descendants().Where(e => e.Name.LocalName == "TransportEquipment")
            .SelectMany(te => te.Elements().Where(x => x.Name.LocalName == "ID"))
            .Where(e => GetSchemeId(e) == "DORSEPLAKA").ToList();
        if (trailerElements.Count == 0)
        {
            // Fallback when none are marked: any ID whose parent is TransportEquipment inside a
            // TransportHandlingUnit, whatever its scheme.
            trailerElements = doc.Descendants().Where(e => e.Name.LocalName == "TransportHandlingUnit")
                .SelectMany(thu => thu.Descendants().Where(x => x.Name.LocalName == "ID" && x.Parent?.Name.LocalName == "TransportEquipment")).ToList();
        }

        // Normalising both sides makes the comparison ignore spacing and case. For example, plate
        // "34 AB 123" with trailer IDs "34ab123", "06 XY 9" and "06XY9" gives plate "34AB123",
        // trailer "06XY9" and no extras, because the first duplicates the tractor and the last
        // duplicates the second.
        var plateNorm = NormalizePlate(plate);
        // Blank trailer IDs normalise to null and are filtered out before the duplicate check.
        var allTrailers = trailerElements.Select(e => NormalizePlate(e.Value)).Where(p => p != null && !string.Equals(p, plateNorm, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var trailerPlate = allTrailers.FirstOrDefault();
        // Extras stay null unless at least two distinct trailer plates remain.
        var extraTrailerPlates = allTrailers.Count > 1 ? allTrailers.Skip(1).ToList() : null;

        // Only the first DriverPerson in the document is used, wherever it sits.
        var driverPerson = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "DriverPerson");
        string? driverName = null;
        string? driverTcNo = null;
        if (driverPerson != null)
        {
            // Only direct children of DriverPerson are read; MiddleName is optional.
            var first = driverPerson.Elements().FirstOrDefault(e => e.Name.LocalName == "FirstName")?.Value?.Trim();
            var middle = driverPerson.Elements().FirstOrDefault(e => e.Name.LocalName == "MiddleName")?.Value?.Trim();
            var last = driverPerson.Elements().FirstOrDefault(e => e.Name.LocalName == "FamilyName")?.Value?.Trim();
            // Non-blank name parts are joined with single spaces; if all are blank the name is
            // null rather than an empty string.
            driverName = string.Join(" ", new[] { first, middle, last }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (string.IsNullOrWhiteSpace(driverName))
            {
                driverName = null;
            }

            var nationalityIdValue = driverPerson.Elements().FirstOrDefault(e => e.Name.LocalName == "NationalityID")?.Value?.Trim();
            // The national id is kept only when it is exactly 11 digits; any other value leaves
            // the TC number null.
            if (!string.IsNullOrWhiteSpace(nationalityIdValue) && nationalityIdValue.Length == 11 && nationalityIdValue.All(char.IsDigit))
            {
                driverTcNo = nationalityIdValue;
            }
        }

        // Taşıyıcı (nakliyeci): CarrierParty — firma adı + VKN/TCKN. Sürücü/plaka bloklarındaki PartyIdentification'lar
        // doğrudan CarrierParty elemanının çocukları olmadığından (Party bloğunun içindedir) çakışması yok.
        string? carrier = null;
        string? carrierVkn = null;
        // Only the first CarrierParty is read.
        var carrierParty = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "CarrierParty");
        if (carrierParty != null)
        {
            // The name prefers PartyName/Name directly under CarrierParty, then the first
            // RegistrationName anywhere below it.
            carrier = carrierParty.Elements().FirstOrDefault(e => e.Name.LocalName == "PartyName")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim()
                      ?? carrierParty.Descendants().FirstOrDefault(e => e.Name.LocalName == "RegistrationName")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(carrier))
            {
                carrier = null;
            }

            // Only PartyIdentification elements directly under CarrierParty are considered. An ID
            // tagged VKN or TCKN wins; otherwise the first value of 10 or 11 digits is used, so an
            // untagged "1234567890" qualifies while "12345" does not.
            var identificationIds = carrierParty.Elements().Where(e => e.Name.LocalName == "PartyIdentification")
                .Select(e => e.Elements().FirstOrDefault(x => x.Name.LocalName == "ID")).Where(x => x != null).ToList();
            // schemeID niteliği (VKN/TCKN) tercihli: varsa onu kullan, yoksa 10 haneli (VKN) veya 11 haneli (TCKN) yedek.
            carrierVkn = identificationIds.FirstOrDefault(x =>
                {
                    var schemeId = (x!.Attributes().FirstOrDefault(a => a.Name.LocalName == "schemeID")?.Value ?? "").ToUpperInvariant();
                    return schemeId == "VKN" || schemeId == "TCKN";
                })?.Value?.Trim()
                ?? identificationIds.Select(x => x!.Value?.Trim())
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v) && v.All(char.IsDigit) && (v.Length == 10 || v.Length == 11));
            // A tagged but blank ID ends up here and becomes null.
            if (string.IsNullOrWhiteSpace(carrierVkn))
            {
                carrierVkn = null;
            }
        }

        // The tractor plate is returned normalised, with no spaces and in upper case, not as
        // written in the XML.
        return (plateNorm, trailerPlate, extraTrailerPlates, driverName, driverTcNo, carrier, carrierVkn);
    }

    /// <summary>Elemanın schemeID niteliğini kırpılmış ve büyük harfe çevrilmiş olarak döndürür.</summary>
    internal static string? GetSchemeId(XElement e)
    {
        // Null when the attribute is absent. Callers compare against upper-case literals such as
        // PLAKA, so lower-case schemes in the XML still match.
        return e.Attributes().FirstOrDefault(a => a.Name.LocalName == "schemeID")?.Value?.Trim().ToUpperInvariant();
    }

    /// <summary>Plaka metnini normalize eder: boşlukları kaldırır, büyük harfe çevirir.</summary>
    private static string? NormalizePlate(string? raw)
    {
        // Null, empty and all-whitespace input give null.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Removes every whitespace character, including inner ones, so "34 ab 123" becomes
        // "34AB123".
        var cleaned = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return string.IsNullOrEmpty(cleaned) ? null : cleaned.ToUpperInvariant();
    }

    /// <summary>Alıcı (müşteri) taraf VKN/TCKN ve firma adı (namespace-bağımsız, DTO round-trip'ten bağımsız okuma).</summary>
    private static (string? Vkn, string? Name) ParseDespatchReceiver(XDocument doc)
    {
        // Reads the first DeliveryCustomerParty and its direct Party child; if either is missing,
        // both values are null.
        var customerParty = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "DeliveryCustomerParty");
        var party = customerParty?.Elements().FirstOrDefault(e => e.Name.LocalName == "Party");
        if (party == null)
        {
            return (null, null);
        }

        var identificationIds = party.Elements().Where(e => e.Name.LocalName == "PartyIdentification")
            .Select(e => e.Elements().FirstOrDefault(x => x.Name.LocalName == "ID")).Where(x => x != null).ToList();
        // schemeID niteliği (VKN/TCKN) tercihli: varsa onu kullan, yoksa 10 haneli (VKN) veya 11 haneli (TCKN) yedek.
        var vkn = identificationIds.FirstOrDefault(x =>
            {
                // Checks an unqualified schemeID attribute first, then any attribute with that
                // local name. Selection then matches the carrier rule: a tagged VKN or TCKN first,
                // then a 10- or 11-digit fallback.
                var schemeId = (x!.Attribute("schemeID")?.Value ?? x.Attributes().FirstOrDefault(a => a.Name.LocalName == "schemeID")?.Value ?? "").ToUpperInvariant();
                return schemeId == "VKN" || schemeId == "TCKN";
            })?.Value?.Trim()
            ?? identificationIds.Select(x => x!.Value?.Trim())
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v) && v.All(char.IsDigit) && (v.Length == 10 || v.Length == 11));

        // The name prefers PartyName/Name directly under Party, then any RegistrationName below
        // it.
        var name = party.Elements().FirstOrDefault(e => e.Name.LocalName == "PartyName")
                       ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim()
                   ?? party.Descendants().FirstOrDefault(e => e.Name.LocalName == "RegistrationName")?.Value?.Trim();

        // Blank results become null, so callers only have to test for null.
        return (string.IsNullOrWhiteSpace(vkn) ? null : vkn, string.IsNullOrWhiteSpace(name) ? null : name);
    }

    /// <summary>Gönderici (tedarikçi) taraf firma adı (namespace-bağımsız).</summary>
    private static string? ParseDespatchSenderName(XDocument doc)
    {
        // Uses the first DespatchSupplierParty, with the same Party and name rules as the
        // receiver.
        var supplierParty = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "DespatchSupplierParty");
        var party = supplierParty?.Elements().FirstOrDefault(e => e.Name.LocalName == "Party");
        if (party == null)
        {
            return null;
        }

        var name = party.Elements().FirstOrDefault(e => e.Name.LocalName == "PartyName")
                       ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim()
                   ?? party.Descendants().FirstOrDefault(e => e.Name.LocalName == "RegistrationName")?.Value?.Trim();

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>Gönderici ve alıcı taraf adreslerini tek satır şeklinde birleştirir (sokak, bina, ilçe, şehir, bölge, posta kodu).</summary>
    private static (string? Sender, string? Receiver) ParseDespatchPartyAddresses(XDocument doc)
    {
        static string? ExtractAddress(XDocument d, string partyContainerLocalName)
        {
            // Only the first matching party container is used, and only a PostalAddress directly
            // under its Party.
            var container = d.Descendants().FirstOrDefault(e => e.Name.LocalName == partyContainerLocalName);
            var party = container?.Elements().FirstOrDefault(e => e.Name.LocalName == "Party");
            var addr = party?.Elements().FirstOrDefault(e => e.Name.LocalName == "PostalAddress");
            if (addr == null)
            {
                return null;
            }

            string? Get(string ln) => addr.Elements().FirstOrDefault(e => e.Name.LocalName == ln)?.Value?.Trim();
            // Fixed order with blanks skipped: street "Main St", building number "5" and city
            // "Ankara" give "Main St 5 Ankara".
            var parts = new[] { Get("StreetName"), Get("BuildingName"), Get("BuildingNumber"), Get("CitySubdivisionName"), Get("CityName"), Get("Region"), Get("PostalZone") }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            // An address whose parts are all blank yields null rather than an empty string.
            var joined = string.Join(" ", parts).Trim();
            return string.IsNullOrWhiteSpace(joined) ? null : joined;
        }

        return (ExtractAddress(doc, "DespatchSupplierParty"), ExtractAddress(doc, "DeliveryCustomerParty"));
    }

    /// <summary>
    /// Verilen VKN/TCKN'nin e-irsaliye kullanıcısı olup olmadığını servisten sorgular.
    /// </summary>
    public async Task<ServiceResult<bool>> IsEDespatchUserAsync(
        string vknTckn,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The VKN/TCKN goes into the body as a single `vknTckn` element, because no UUID is
            // set on this request.
            var request = new GarteviaRequest
            {
                Action = "IsEDespatchUser",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    VknTckn = vknTckn
                }
            };

            // The parser's boolean branch needs `<Value>true</Value>` or `<Value>false</Value>` in
            // the result. If the reply has neither, the typed check fails and the call succeeds
            // with `false`.
            var result = await SendRequestAsync<bool>("IsEDespatchUser", request, cancellationToken);

            if (!result.IsSuccess)
            {
                return ServiceResult<bool>.Failure(result.Message ?? "Kullanıcı kontrolü yapılamadı", result.ErrorCode);
            }

            return ServiceResult<bool>.Success(result.Data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "E-İrsaliye kullanıcı kontrolü yapılırken hata: {VknTckn}", vknTckn);
            return ServiceResult<bool>.Failure($"Kullanıcı kontrol hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Each `&lt;Items&gt;` element of the result becomes one alias; a reply without any gives an
    /// empty list, not a failure.
    /// </summary>
    public async Task<ServiceResult<List<EDespatchUserAlias>>> GetUserAliasesAsync(
        string vknTckn,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GarteviaRequest
            {
                Action = "GetDespatchUserAliases",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    VknTckn = vknTckn
                }
            };

            var result = await SendRequestAsync<DespatchUserAliasResponse>("GetDespatchUserAliases", request, cancellationToken);
            if (!result.IsSuccess)
            {
                return ServiceResult<List<EDespatchUserAlias>>.Failure(result.Message ?? "Alias listesi alınamadı", result.ErrorCode);
            }

            // Null data, when the typed check fails, also becomes an empty list.
            var aliases = result.Data?.Aliases?.Select(a => new EDespatchUserAlias
            {
                Alias = a.Alias,
                Title = a.Title,
                Type = a.Type,
                FirstCreationTime = a.FirstCreationTime,
                AliasCreationTime = a.AliasCreationTime
            }).ToList() ?? new List<EDespatchUserAlias>();

            return ServiceResult<List<EDespatchUserAlias>>.Success(aliases);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "E-İrsaliye kullanıcı aliasları alınırken hata: {VknTckn}", vknTckn);
            return ServiceResult<List<EDespatchUserAlias>>.Failure($"Alias alma hatası: {ex.Message}");
        }
    }

    #endregion

    #region Despatch Actions

    /// <summary>
    /// Posts with `object` as the result type, so any parsed payload passes the typed check. The
    /// outcome depends only on HTTP success, the presence of an AcceptDespatchResult tag and
    /// IsSucceded not being "false".
    /// </summary>
    public async Task<ServiceResult> AcceptDespatchAsync(string uuid, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GarteviaRequest
            {
                Action = "AcceptDespatch",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid
                }
            };

            var result = await SendRequestAsync<object>("AcceptDespatch", request, cancellationToken);
            return result.IsSuccess
                ? ServiceResult.Success("İrsaliye kabul edildi")
                : ServiceResult.Failure(result.Message ?? "İrsaliye kabul edilemedi", result.ErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İrsaliye kabul edilirken hata: {UUID}", uuid);
            return ServiceResult.Failure($"Kabul hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// An empty or null reason is left out of the body, so the service then receives only the id.
    /// Success follows the same rule as acceptance.
    /// </summary>
    public async Task<ServiceResult> RejectDespatchAsync(string uuid, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GarteviaRequest
            {
                Action = "RejectDespatch",
                Parameters = new GarteviaParameters
                {
                    UserInfo = new UserInfo
                    {
                        Username = _settings.Username,
                        Password = _settings.Password
                    },
                    Uuid = uuid,
                    RejectReason = reason
                }
            };

            var result = await SendRequestAsync<object>("RejectDespatch", request, cancellationToken);
            return result.IsSuccess
                ? ServiceResult.Success("İrsaliye reddedildi")
                : ServiceResult.Failure(result.Message ?? "İrsaliye reddedilemedi", result.ErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İrsaliye reddedilirken hata: {UUID}", uuid);
            return ServiceResult.Failure($"Reddetme hatası: {ex.Message}");
        }
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Entity'den DTO'ya dönüştürme. lines boşsa irsaliye satırı eklenmez.
    /// </summary>
    public DespatchDto ConvertToDto(EDeliveryNote despatch, IReadOnlyList<DespatchLineInput>? lines = null)
    {
        // Teslimat zamanı: DB'de NoteTime alanı yok; NoteDate 00:00 ise şimdiki zaman, zaten saatli ise onu kullan (round-trip koruma)
        var deliveryTime = despatch.NoteDate.TimeOfDay > TimeSpan.Zero ? despatch.NoteDate : DateTime.Now;

        // A NoteDate at midnight keeps that date as IssueDate but takes IssueTime and the delivery
        // date and time from the current clock; a NoteDate holding 14:30 keeps 14:30 everywhere.
        // Without a note number the id becomes "DES" plus the current timestamp to the second.
        // Only the first comma-separated order reference is sent, so "A-1, B-2" gives "A-1", dated
        // with the note date.
        var despatchDto = new DespatchDto
        {
            Uuid = despatch.UUID,
            Id = despatch.NoteNumber ?? $"DES{DateTime.Now:yyyyMMddHHmmss}",
            IssueDate = despatch.NoteDate.ToString("yyyy-MM-dd"),
            IssueTime = deliveryTime.ToString("HH:mm:ss"),
            DespatchAdviceTypeCode = "SEVK",
            Notes = string.IsNullOrEmpty(despatch.Notes) ? null : new List<string> { despatch.Notes },
            OrderReference = string.IsNullOrWhiteSpace(despatch.OrderReferenceNumbers)
                ? null
                : new OrderReferenceDto
                {
                    Id = despatch.OrderReferenceNumbers.Split(',')[0].Trim(),
                    IssueDate = despatch.NoteDate.ToString("yyyy-MM-dd")
                },
            // Dorse plakası ve şoför TC'si SendDespatch XML'inde TransportHandlingUnit/DriverPerson altına yazılır.
            TrailerPlate = string.IsNullOrWhiteSpace(despatch.TrailerPlate) ? null : despatch.TrailerPlate,
            DriverTcNo = string.IsNullOrWhiteSpace(despatch.DriverTcNo) ? null : despatch.DriverTcNo
        };

        // Supplier Party (biz)
        despatchDto.DespatchSupplierParty = new SupplierPartyDto
        {
            Party = CreatePartyInfo(_settings.CompanyVkn, _settings.CompanyName, despatch.SupplierStreet, despatch.SupplierDistrict, despatch.SupplierCity, despatch.SupplierPostalZone, despatch.SupplierTaxOffice)
        };

        // Customer Party (Giden: Müşteri, Gelen: Biz)
        var isOutgoingForUs = despatch.Type == EDeliveryNoteType.SatisIrsaliyesi;
        // For SatisIrsaliyesi notes the customer party carries the company's own VKN and name with
        // the customer address fields; for other types it carries the partner's VKN and name. The
        // supplier party above is always built from the company settings.
        despatchDto.DeliveryCustomerParty = new CustomerPartyDto
        {
            Party = isOutgoingForUs
                ? CreatePartyInfo(_settings.CompanyVkn, _settings.CompanyName, despatch.CustomerStreet, despatch.CustomerDistrict, despatch.CustomerCity, despatch.CustomerPostalZone, despatch.CustomerTaxOffice)
                : CreatePartyInfo(despatch.PartnerVKN, despatch.PartnerName, despatch.CustomerStreet, despatch.CustomerDistrict, despatch.CustomerCity, despatch.CustomerPostalZone, despatch.CustomerTaxOffice)
        };

        // Shipment (araç ve şoför bilgileri)
        despatchDto.Shipment = new ShipmentDto
        {
            Id = "1",
            ShipmentStages = new List<ShipmentStageDto>
            {
                new ShipmentStageDto
                {
                    // RoadTransport is left out when there is no plate, and DriverPersons when
                    // there is no driver name. A driver TC without a name therefore travels only
                    // in the top-level DriverTcNo, and the XML writer then prints no DriverPerson
                    // for it.
                    TransportModeCode = "3", // Karayolu
                    TransportMeans = new TransportMeansDto
                    {
                        RoadTransport = string.IsNullOrEmpty(despatch.VehiclePlate) ? null : new RoadTransportDto
                        {
                            LicensePlateId = despatch.VehiclePlate
                        }
                    },
                    DriverPersons = string.IsNullOrEmpty(despatch.DriverName) ? null : new List<DriverPersonDto>
                    {
                        new DriverPersonDto { FirstName = despatch.DriverName, NationalityId = string.IsNullOrWhiteSpace(despatch.DriverTcNo) ? null : despatch.DriverTcNo }
                    }
                }
            },
            Delivery = new DeliveryDto
            {
                ActualDeliveryDate = deliveryTime.ToString("yyyy-MM-dd"),
                ActualDeliveryTime = deliveryTime.ToString("HH:mm:ss"),
                DeliveryAddress = string.IsNullOrEmpty(despatch.DeliveryAddress) ? null : new AddressDto
                {
                    StreetName = despatch.DeliveryAddress
                }
            }
        };

        // Despatch Lines
        if (lines != null && lines.Count > 0)
        {
            // The counter is captured by the lambda and advanced as ToList enumerates, so ids run
            // "1", "2", … in input order. A blank unit becomes C62 and a blank product name
            // "Ürün"; a blank seller code or note is left out.
            int lineNo = 1;
            despatchDto.DespatchLines = lines.Select(l => new DespatchLineDto
            {
                Id = (lineNo++).ToString(),
                DeliveredQuantity = new QuantityDto
                {
                    Value = l.Quantity,
                    UnitCode = string.IsNullOrWhiteSpace(l.UnitCode) ? "C62" : l.UnitCode
                },
                Item = new ItemDto
                {
                    Name = string.IsNullOrWhiteSpace(l.ProductName) ? "Ürün" : l.ProductName,
                    SellersItemIdentification = string.IsNullOrWhiteSpace(l.SellerProductCode) ? null : new ItemIdentificationDto { Id = l.SellerProductCode }
                },
                Notes = string.IsNullOrWhiteSpace(l.Note) ? null : new List<string> { l.Note }
            }).ToList();
        }

        return despatchDto;
    }

    /// <summary>
    /// The scheme is chosen from length alone: an 11-character value is tagged TCKN, and anything
    /// else, including 10 characters, other lengths or null, is tagged VKN. Blank address parts
    /// become null so the XML writer skips them, the country is set to TR/Türkiye, and a tax scheme
    /// is added only when a tax office name exists.
    /// </summary>
    private PartyInfoDto CreatePartyInfo(string vknTckn, string name, string? street = null, string? district = null, string? city = null, string? postalZone = null, string? taxOffice = null)
    {
        return new PartyInfoDto
        {
            Party = new PartyDto
            {
                PartyIdentifications = new List<PartyIdentificationDto>
                {
                    new PartyIdentificationDto
                    {
                        Id = new IdentificationDto
                        {
                            Value = vknTckn,
                            SchemeId = vknTckn?.Length == 11 ? "TCKN" : "VKN"
                        }
                    }
                },
                PartyName = new PartyNameDto { Name = name },
                PostalAddress = new AddressDto
                {
                    StreetName = string.IsNullOrWhiteSpace(street) ? null : street,
                    CitySubdivisionName = string.IsNullOrWhiteSpace(district) ? null : district,
                    CityName = string.IsNullOrWhiteSpace(city) ? null : city,
                    PostalZone = string.IsNullOrWhiteSpace(postalZone) ? null : postalZone,
                    Country = new CountryDto { IdentificationCode = "TR", Name = "Türkiye" }
                },
                PartyTaxScheme = string.IsNullOrWhiteSpace(taxOffice) ? null : new PartyTaxSchemeDto
                {
                    TaxScheme = new TaxSchemeDto { Name = taxOffice }
                }
            }
        };
    }

    /// <summary>
    /// Builds a DTO from ready-made parts with a new random UUID on each call, so two calls for the
    /// same despatch give two different UUIDs. Without a shipment it gets one with Id "1" and no
    /// stages, which the XML writer renders as a Shipment without ShipmentStage or trailer.
    /// </summary>
    public DespatchDto CreateDespatchDto(
        string despatchNumber,
        DateTime despatchDate,
        PartyInfoDto supplierParty,
        PartyInfoDto customerParty,
        List<DespatchLineDto> lines,
        ShipmentDto? shipment = null,
        List<string>? notes = null)
    {
        // IssueDate and IssueTime both come from `despatchDate`, so its time part matters here,
        // unlike in `ConvertToDto`.
        var despatchDto = new DespatchDto
        {
            Uuid = Guid.NewGuid().ToString(),
            Id = despatchNumber,
            IssueDate = despatchDate.ToString("yyyy-MM-dd"),
            IssueTime = despatchDate.ToString("HH:mm:ss"),
            DespatchAdviceTypeCode = "SEVK",
            Notes = notes
        };

        despatchDto.DespatchSupplierParty = new SupplierPartyDto { Party = supplierParty };
        despatchDto.DeliveryCustomerParty = new CustomerPartyDto { Party = customerParty };
        // The given lines list is used as-is without renumbering, so their ids must already be
        // set.
        despatchDto.Shipment = shipment ?? new ShipmentDto { Id = "1" };

        despatchDto.DespatchLines = lines;

        return despatchDto;
    }

    /// <summary>
    /// SOAP isteğini gönderir, istek/yanıtı VeriGocLog'a yazar ve yanıtı ayrıştırır.
    /// </summary>
    private async Task<ServiceResult<T>> SendRequestAsync<T>(string action, GarteviaRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The debug lines depend on EnableRequestLogging, but the VeriGocLog files below are
            // written for every call regardless of that flag.
            if (_settings.EnableRequestLogging)
            {
                _logger.LogDebug("Gartevia E-İrsaliye SOAP İstek: {Action}", action);
            }

            var soapRequest = BuildSoapRequest(action, request);
            var httpContent = new StringContent(soapRequest, Encoding.UTF8, "text/xml");
            // The header value must name the same operation as the body element that
            // `BuildSoapRequest` writes.
            httpContent.Headers.Add("SOAPAction", "http://tempuri.org/IDespatchIntegration/" + action);

            // The request is written before posting and the response appended afterwards, so a
            // call that times out or cannot connect still leaves its request on disk. File errors
            // are ignored.
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog");
            try { Directory.CreateDirectory(logDir); } catch { }
            var logFile = Path.Combine(logDir, $"soap_{action}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            try
            {
                File.WriteAllText(logFile,
                    $"=== REQUEST ===\nURL: {_settings.DespatchUrl}\nSOAPAction: http://tempuri.org/IDespatchIntegration/{action}\n\n{MaskPassword(soapRequest)}");
            }
            catch { }

            var response = await _httpClient.PostAsync(_settings.DespatchUrl, httpContent, cancellationToken);
            // The body is read whatever the status, because fault text and logging both need it.
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            try
            {
                File.AppendAllText(logFile, $"\n\n=== RESPONSE ===\nStatus: {response.StatusCode}\n\n{responseContent}");
            }
            catch { }

            if (_settings.EnableRequestLogging)
            {
                _logger.LogDebug("Gartevia E-İrsaliye SOAP Yanıt: {StatusCode} — {Length} bytes", response.StatusCode, responseContent.Length);
            }

            // On a non-success status no result is parsed. A body containing "Fault" yields the
            // faultstring text, otherwise just the status; the status name, for example
            // "InternalServerError", becomes the error code.
            if (!response.IsSuccessStatusCode)
            {
                if (responseContent.Contains("Fault"))
                {
                    var fault = ExtractSoapFault(responseContent);
                    return ServiceResult<T>.Failure($"SOAP Hatası: {fault}", response.StatusCode.ToString());
                }

                return ServiceResult<T>.Failure($"HTTP Hatası: {response.StatusCode}", response.StatusCode.ToString());
            }

            // `ParseSoapResponse` catches its own exceptions, so parse problems come back as
            // failures, and those failures carry no error code.
            var parsed = ParseSoapResponse(responseContent, action);
            if (!parsed.IsSuccess)
            {
                return ServiceResult<T>.Failure(parsed.Message ?? "Bilinmeyen SOAP hatası");
            }

            // The typed value is returned only when the parsed object already has type `T`.
            // Otherwise the call reports success with `default(T)`: null for string or class
            // types, which the PDF and view callers treat as failure.
            if (parsed.Data is T typed)
            {
                return ServiceResult<T>.Success(typed);
            }

            return ServiceResult<T>.Success(default!, parsed.Message);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as TaskCanceledException, and a cancelled token
            // also lands here, so both show as TIMEOUT.
            return ServiceResult<T>.Failure("İstek zaman aşımına uğradı", "TIMEOUT");
        }
        catch (HttpRequestException ex)
        {
            // Covers connection-level failures that HttpClient raises, such as unreachable hosts.
            _logger.LogError(ex, "HTTP isteği başarısız: {Action}", action);
            return ServiceResult<T>.Failure($"Bağlantı hatası: {ex.Message}", "CONNECTION_ERROR");
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "JSON parse hatası: {Action}", action);
            return ServiceResult<T>.Failure($"Yanıt işleme hatası: {ex.Message}", "PARSE_ERROR");
        }
    }

    /// <summary>Log dosyalarına yazılan SOAP isteğindeki parolayı gizler.</summary>
    private static string MaskPassword(string soapXml)
    {
        // Replaces only the text between the opening and closing wsse:Password tags, so
        // `<wsse:Password Type="…">abc</wsse:Password>` becomes `<wsse:Password
        // Type="…">***</wsse:Password>`. It relies on the exact `wsse:` prefix that
        // `BuildSoapRequest` writes.
        return Regex.Replace(soapXml, @"(<wsse:Password[^>]*>)[^<]*(</wsse:Password>)", "$1***$2");
    }

    /// <summary>
    /// SOAP Request oluştur (GARTEVIA_EDESPATCH_OPERATION_URLS.md Section 5.x formatı).
    /// </summary>
    private string BuildSoapRequest(string action, GarteviaRequest request)
    {
        // Credentials come from the request's UserInfo, not from `_settings`; a missing UserInfo
        // gives empty username and password elements. Both are escaped with
        // SecurityElement.Escape, so characters such as & or < in a password are sent as entities.
        var uib = request.Parameters?.UserInfo;
        // The nonce is the Base64 of a new GUID's text, so each envelope gets a different one.
        // Created is UTC to the second with a Z suffix.
        var nonce = Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var sb = new StringBuilder();
        sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
        sb.AppendLine(@"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:tem=""http://tempuri.org/"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">");
        sb.AppendLine(@"  <soap:Header>");
        sb.AppendLine(@"    <wsse:Security soap:mustUnderstand=""1"">");
        sb.AppendLine(@"      <wsse:UsernameToken>");
        sb.AppendLine($"        <wsse:Username>{System.Security.SecurityElement.Escape(uib?.Username ?? "")}</wsse:Username>");
        sb.AppendLine($"        <wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">{System.Security.SecurityElement.Escape(uib?.Password ?? "")}</wsse:Password>");
        sb.AppendLine($"        <wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">{nonce}</wsse:Nonce>");
        sb.AppendLine($"        <wsu:Created>{created}</wsu:Created>");
        sb.AppendLine(@"      </wsse:UsernameToken>");
        sb.AppendLine(@"    </wsse:Security>");
        sb.AppendLine(@"  </soap:Header>");
        sb.AppendLine(@"  <soap:Body>");

        // The operation element carries the action name verbatim, so it matches the SOAPAction
        // header and the expected result tag.
        sb.AppendLine($"    <tem:{action}>");
        var param = request.Parameters;
        // Branch order matters: any action whose name contains "List" gets a query element, then
        // SendDespatch, then UUID-based actions, then VKN-based ones. An action matching none of
        // these gets an empty operation element.
        if (action.Contains("List"))
        {
            // The inbox list sends OnlyNewestDespatches="false"; every other list action sends
            // IsOnlyNewReceiptAdvice="false".
            var onlyNewAttr = action == "GetInboxDespatchList"
                ? @" OnlyNewestDespatches=""false"""
                : @" IsOnlyNewReceiptAdvice=""false""";
            // Paging falls back to index 0 and size 50 only when there are no parameters; the list
            // methods always pass their own values, which default to 100.
            sb.AppendLine($"      <tem:query PageIndex=\"{param?.PageIndex ?? 0}\" PageSize=\"{param?.PageSize ?? 50}\"{onlyNewAttr}>");
            if (!string.IsNullOrEmpty(param?.StartDate))
            {
                sb.AppendLine($"        <tem:ExecutionStartDate>{param.StartDate}</tem:ExecutionStartDate>");
            }

            if (!string.IsNullOrEmpty(param?.EndDate))
            {
                sb.AppendLine($"        <tem:ExecutionEndDate>{param.EndDate}</tem:ExecutionEndDate>");
            }

            if (param?.DespatchNumbers != null)
            {
                // One DespatchNumbers element is written per non-blank number, escaped; an empty
                // list writes none.
                foreach (var n in param.DespatchNumbers.Where(n => !string.IsNullOrWhiteSpace(n)))
                {
                    sb.AppendLine($"        <tem:DespatchNumbers>{System.Security.SecurityElement.Escape(n)}</tem:DespatchNumbers>");
                }
            }
            sb.AppendLine(@"      </tem:query>");
        }
        else if (action == "SendDespatch" && param?.Despatches != null && param.Despatches.Count > 0)
        {
            // DespatchAdvice XML'i doğrudan gövdeye yazılır
            sb.AppendLine(@"      <tem:despatches>");
            // Each DTO is wrapped in its own DespatchInfo element; the send method puts exactly
            // one DTO in the list.
            foreach (var d in param.Despatches)
            {
                sb.AppendLine(@"        <tem:DespatchInfo>");
                AppendDespatchAdviceXml(sb, d);
                sb.AppendLine(@"        </tem:DespatchInfo>");
            }
            sb.AppendLine(@"      </tem:despatches>");
        }
        else if (!string.IsNullOrEmpty(param?.Uuid))
        {
            // Pdf, View and the two full-document actions take a single `despatchId`; the status
            // queries and accept/reject take a `despatchIds` array.
            if (action.Contains("Pdf") || action.Contains("View") || action == "GetOutboxDespatch" || action == "GetInboxDespatch")
            {
                // PDF/View/Detail için tek string değer
                sb.AppendLine($"      <tem:despatchId>{System.Security.SecurityElement.Escape(param.Uuid)}</tem:despatchId>");
            }
            else
            {
                // Common/ListOfString — QuerySingle* için tek elemanlı liste
                sb.AppendLine(@"      <tem:despatchIds xmlns:arr=""http://schemas.microsoft.com/2003/10/Serialization/Arrays"">");
                // `VknTckn` is never written into the body; a reject reason follows the ids as
                // `rejectReason`.
                sb.AppendLine($"        <arr:string>{System.Security.SecurityElement.Escape(param.Uuid)}</arr:string>");
                sb.AppendLine(@"      </tem:despatchIds>");
                if (!string.IsNullOrEmpty(param.RejectReason))
                {
                    sb.AppendLine($"      <tem:rejectReason>{System.Security.SecurityElement.Escape(param.RejectReason)}</tem:rejectReason>");
                }
            }
        }
        else if (!string.IsNullOrEmpty(param?.VknTckn))
        {
            // IsEDespatchUser / GetDespatchUserAliases: sorgulanan VKN/TCKN tek string değer
            sb.AppendLine($"      <tem:vknTckn>{System.Security.SecurityElement.Escape(param.VknTckn)}</tem:vknTckn>");
        }

        // The closing element mirrors the opening one, so the body is well formed for every
        // branch, including the empty one.
        sb.AppendLine($"    </tem:{action}>");
        sb.AppendLine(@"  </soap:Body>");
        sb.AppendLine(@"</soap:Envelope>");
        return sb.ToString();
    }

    /// <summary>
    /// Public SOAP ZIP fallback icin DespatchAdvice XML'ini uretir (BuildSoapRequest'in DespatchInfo icindeki icerigiyle ayni).
    /// </summary>
    public string BuildDespatchAdviceXml(EDeliveryNote despatch, IReadOnlyList<DespatchLineInput>? lines = null)
    {
        // Produces the same DespatchAdvice element as the send path, prefixed with an XML
        // declaration, and keeps the indentation it has inside the envelope. Because it goes
        // through `ConvertToDto`, a date-only note takes its times from the clock at the moment of
        // building.
        var dto = ConvertToDto(despatch, lines);
        var sb = new StringBuilder();
        sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
        AppendDespatchAdviceXml(sb, dto);
        return sb.ToString();
    }

    /// <summary>Party bilgisinden VKN/TCKN, şema ve firma adını çıkarır.</summary>
    internal static (string Vkn, string SchemeId, string Name) GetPartyDetails(SupplierPartyDto? sp)
    {
        // Only the first identification is used. Missing values become empty strings and the
        // scheme defaults to VKN, so callers never receive nulls.
        var identification = sp?.Party?.Party?.PartyIdentifications?.FirstOrDefault()?.Id;
        return (identification?.Value ?? "", identification?.SchemeId ?? "VKN", sp?.Party?.Party?.PartyName?.Name ?? "");
    }

    internal static (string Vkn, string SchemeId, string Name) GetPartyDetails(CustomerPartyDto? cp)
    {
        var identification = cp?.Party?.Party?.PartyIdentifications?.FirstOrDefault()?.Id;
        return (identification?.Value ?? "", identification?.SchemeId ?? "VKN", cp?.Party?.Party?.PartyName?.Name ?? "");
    }

    /// <summary>XML metni için kaçış uygular; null değerleri boş metne çevirir.</summary>
    internal static string Esc(string? s)
    {
        // SecurityElement.Escape also escapes quotes, so this is used inside attribute values such
        // as schemeID and unitCode as well as in element text.
        return System.Security.SecurityElement.Escape(s ?? "") ?? "";
    }

    private static void AppendDespatchAdviceXml(StringBuilder sb, DespatchDto d)
    {
        // Her parti (supplier/customer) bloğunda peşpeşe Party > PartyIdentification > ID hiyerarşisini yazar (DRY)
        static void AppendPartyBlock(StringBuilder sb, string wrapper, PartyDto? p)
        {
            // PartyIdentification is written only with a non-blank value, using the DTO scheme or
            // VKN; PartyName is always written and stays empty when no name is known.
            var identification = p?.PartyIdentifications?.FirstOrDefault()?.Id;
            sb.AppendLine($"            <cac:{wrapper}><cac:Party>");
            if (identification != null && !string.IsNullOrWhiteSpace(identification.Value))
            {
                sb.AppendLine($"              <cac:PartyIdentification><cbc:ID schemeID=\"{Esc(identification.SchemeId ?? "VKN")}\">{Esc(identification.Value)}</cbc:ID></cac:PartyIdentification>");
            }
            sb.AppendLine($"              <cac:PartyName><cbc:Name>{Esc(p?.PartyName?.Name ?? "")}</cbc:Name></cac:PartyName>");
            var addr = p?.PostalAddress;
            // PostalAddress is always written. Blank parts are skipped, and the country name is
            // the fixed text Türkiye whatever the DTO's Country holds.
            sb.AppendLine($"              <cac:PostalAddress>");
            if (!string.IsNullOrWhiteSpace(addr?.StreetName)) sb.AppendLine($"                <cbc:StreetName>{Esc(addr.StreetName)}</cbc:StreetName>");
            if (!string.IsNullOrWhiteSpace(addr?.CitySubdivisionName)) sb.AppendLine($"                <cbc:CitySubdivisionName>{Esc(addr.CitySubdivisionName)}</cbc:CitySubdivisionName>");
            if (!string.IsNullOrWhiteSpace(addr?.CityName)) sb.AppendLine($"                <cbc:CityName>{Esc(addr.CityName)}</cbc:CityName>");
            if (!string.IsNullOrWhiteSpace(addr?.PostalZone)) sb.AppendLine($"                <cbc:PostalZone>{Esc(addr.PostalZone)}</cbc:PostalZone>");
            sb.AppendLine($"                <cac:Country><cbc:Name>Türkiye</cbc:Name></cac:Country>");
            sb.AppendLine($"              </cac:PostalAddress>");
            // The tax office goes in as the TaxScheme name, and only when one is set.
            var taxOfficeName = p?.PartyTaxScheme?.TaxScheme?.Name;
            if (!string.IsNullOrWhiteSpace(taxOfficeName))
            {
                sb.AppendLine($"              <cac:PartyTaxScheme><cac:TaxScheme><cbc:Name>{Esc(taxOfficeName)}</cbc:Name></cac:TaxScheme></cac:PartyTaxScheme>");
            }
            sb.AppendLine($"            </cac:Party></cac:{wrapper}>");
        }

        // Element order follows the UBL DespatchAdvice sequence: header values, notes, order
        // reference, supplier, customer, shipment, then lines. Reordering them can break schema
        // validation, which checks sequence order. The profile and customization ids are fixed.
        sb.AppendLine(@"          <DespatchAdvice xmlns=""urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2"" xmlns:cac=""urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"" xmlns:cbc=""urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"">");
        sb.AppendLine(@"            <cbc:UBLVersionID>2.1</cbc:UBLVersionID>");
        sb.AppendLine(@"            <cbc:CustomizationID>TR1.2</cbc:CustomizationID>");
        sb.AppendLine(@"            <cbc:ProfileID>TEMELIRSALIYE</cbc:ProfileID>");
        sb.AppendLine($"            <cbc:ID>{Esc(d.Id)}</cbc:ID>");
        sb.AppendLine(@"            <cbc:CopyIndicator>false</cbc:CopyIndicator>");
        sb.AppendLine($"            <cbc:UUID>{Esc(d.Uuid)}</cbc:UUID>");
        sb.AppendLine($"            <cbc:IssueDate>{Esc(d.IssueDate)}</cbc:IssueDate>");
        sb.AppendLine($"            <cbc:IssueTime>{Esc(d.IssueTime)}</cbc:IssueTime>");
        sb.AppendLine($"            <cbc:DespatchAdviceTypeCode>{Esc(d.DespatchAdviceTypeCode)}</cbc:DespatchAdviceTypeCode>");
        if (d.Notes != null)
        {
            foreach (var note in d.Notes)
            {
                sb.AppendLine($"            <cbc:Note>{Esc(note)}</cbc:Note>");
            }
        }

        // The order reference is written only with a non-blank id; its issue date is optional.
        if (d.OrderReference != null && !string.IsNullOrWhiteSpace(d.OrderReference.Id))
        {
            sb.AppendLine($"            <cac:OrderReference>");
            sb.AppendLine($"              <cbc:ID>{Esc(d.OrderReference.Id)}</cbc:ID>");
            if (!string.IsNullOrWhiteSpace(d.OrderReference.IssueDate))
            {
                sb.AppendLine($"              <cbc:IssueDate>{Esc(d.OrderReference.IssueDate)}</cbc:IssueDate>");
            }

            sb.AppendLine($"            </cac:OrderReference>");
        }

        // Both parties go through the same writer. A missing DTO party still produces the wrapper,
        // an empty name and a PostalAddress holding only the country.
        AppendPartyBlock(sb, "DespatchSupplierParty", d.DespatchSupplierParty?.Party?.Party);
        AppendPartyBlock(sb, "DeliveryCustomerParty", d.DeliveryCustomerParty?.Party?.Party);

        var delivery = d.Shipment?.Delivery;
        // Sürücü/plaka bilgisi ShipmentStages'teki gerçek DTO verisinden basılır (GetInboxDespatchList genel masasında
        // sürücü adı görünmesi için).
        var stage = d.Shipment?.ShipmentStages?.FirstOrDefault();
        // Only the first shipment stage and its first driver are written; any further stages or
        // drivers in the DTO are not output.
        var stagePlate = stage?.TransportMeans?.RoadTransport?.LicensePlateId;
        var stageDriver = stage?.DriverPersons?.FirstOrDefault();
        var stageDriverFirstName = stageDriver?.FirstName;
        // ShipmentStages[0].DriverPersons[0].NationalityId yoksa (önceden kaydedilmiş eski zarflar gibi),
        // DespatchDto'nun üst düzey DriverTcNo'suna düş.
        var stageTcNo = stageDriver?.NationalityId ?? d.DriverTcNo;
        // The Shipment ID is always "1". A ShipmentStage appears only when there is a plate or a
        // driver name, so a TC number alone writes no DriverPerson.
        sb.AppendLine($"            <cac:Shipment>");
        sb.AppendLine($"              <cbc:ID>1</cbc:ID>");
        if (!string.IsNullOrWhiteSpace(stagePlate) || !string.IsNullOrWhiteSpace(stageDriverFirstName))
        {
            sb.AppendLine($"              <cac:ShipmentStage>");
            if (!string.IsNullOrWhiteSpace(stagePlate))
            {
                sb.AppendLine($"                <cac:TransportMeans><cac:RoadTransport><cbc:LicensePlateID schemeID=\"PLAKA\">{Esc(stagePlate)}</cbc:LicensePlateID></cac:RoadTransport></cac:TransportMeans>");
            }

            if (!string.IsNullOrWhiteSpace(stageDriverFirstName))
            {
                // Tek FirstName alanı "Ad Soyad" tutuyorsa parçala (GetInboxDespatchList masasındaki şema ile uyumlu)
                var trimmedName = stageDriverFirstName.Trim();
                // Splits at the last space: "A B C" becomes FirstName "A B" and FamilyName "C",
                // and a single word such as "A" is written as both first and family name, so
                // FamilyName is never empty.
                var lastSpace = trimmedName.LastIndexOf(' ');
                var givenName = lastSpace > 0 ? trimmedName.Substring(0, lastSpace).Trim() : trimmedName;
                var surname = lastSpace > 0 ? trimmedName.Substring(lastSpace + 1).Trim() : "";
                sb.AppendLine($"                <cac:DriverPerson>");
                sb.AppendLine($"                  <cbc:FirstName>{Esc(givenName)}</cbc:FirstName>");
                sb.AppendLine($"                  <cbc:FamilyName>{Esc(string.IsNullOrEmpty(surname) ? givenName : surname)}</cbc:FamilyName>");
                if (!string.IsNullOrWhiteSpace(stageTcNo))
                {
                    sb.AppendLine($"                  <cbc:NationalityID>{Esc(stageTcNo)}</cbc:NationalityID>");
                }

                sb.AppendLine($"                </cac:DriverPerson>");
            }
            sb.AppendLine($"              </cac:ShipmentStage>");
        }

        // Delivery and DeliveryAddress are always present with at least the country. The Despatch
        // block appears only when the DTO has a delivery date, and its time only when that is also
        // set.
        sb.AppendLine($"              <cac:Delivery>");
        var delStreet = delivery?.DeliveryAddress?.StreetName;
        sb.AppendLine($"                <cac:DeliveryAddress>");
        if (!string.IsNullOrWhiteSpace(delStreet))
        {
            sb.AppendLine($"                  <cbc:StreetName>{Esc(delStreet)}</cbc:StreetName>");
        }
        sb.AppendLine($"                  <cac:Country><cbc:Name>Türkiye</cbc:Name></cac:Country>");
        sb.AppendLine($"                </cac:DeliveryAddress>");
        if (!string.IsNullOrWhiteSpace(delivery?.ActualDeliveryDate))
        {
            sb.AppendLine($"                <cac:Despatch>");
            sb.AppendLine($"                  <cbc:ActualDespatchDate>{Esc(delivery.ActualDeliveryDate)}</cbc:ActualDespatchDate>");
            if (!string.IsNullOrWhiteSpace(delivery.ActualDeliveryTime))
            {
                sb.AppendLine($"                  <cbc:ActualDespatchTime>{Esc(delivery.ActualDeliveryTime)}</cbc:ActualDespatchTime>");
            }

            sb.AppendLine($"                </cac:Despatch>");
        }

        sb.AppendLine($"              </cac:Delivery>");

        // The trailer plate goes into TransportHandlingUnit/TransportEquipment with scheme
        // DORSEPLAKA, the place `ParseDespatchVehicle` reads trailers from.
        if (!string.IsNullOrWhiteSpace(d.TrailerPlate))
        {
            sb.AppendLine($"              <cac:TransportHandlingUnit>");
            sb.AppendLine($"                <cac:TransportEquipment>");
            sb.AppendLine($"                  <cbc:ID schemeID=\"DORSEPLAKA\">{Esc(d.TrailerPlate)}</cbc:ID>");
            sb.AppendLine($"                </cac:TransportEquipment>");
            sb.AppendLine($"              </cac:TransportHandlingUnit>");
        }

        sb.AppendLine($"            </cac:Shipment>");

        if (d.DespatchLines != null)
        {
            foreach (var l in d.DespatchLines)
            {
                // Quantity is printed with the invariant culture, so 12.5 is written as "12.5"
                // whatever the server locale. A missing quantity prints 0 and a blank unit becomes
                // C62.
                var unitCode = string.IsNullOrWhiteSpace((l.DeliveredQuantity?.UnitCode)) ? "C62" : l.DeliveredQuantity!.UnitCode;
                var qtyStr = (l.DeliveredQuantity?.Value ?? 0m).ToString(System.Globalization.CultureInfo.InvariantCulture);
                sb.AppendLine($"            <cac:DespatchLine>");
                sb.AppendLine($"              <cbc:ID>{Esc(l.Id)}</cbc:ID>");
                sb.AppendLine($"              <cbc:DeliveredQuantity unitCode=\"{Esc(unitCode)}\">{qtyStr}</cbc:DeliveredQuantity>");
                // The order line reference reuses the line's own id. Only the seller's item code
                // is written; BuyersItemIdentification is never written.
                sb.AppendLine($"              <cac:OrderLineReference><cbc:LineID>{Esc(l.Id)}</cbc:LineID></cac:OrderLineReference>");
                sb.AppendLine($"              <cac:Item>");
                sb.AppendLine($"                <cbc:Name>{Esc(l.Item?.Name)}</cbc:Name>");
                var sellerId = l.Item?.SellersItemIdentification?.Id;
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    sb.AppendLine($"                <cac:SellersItemIdentification><cbc:ID>{Esc(sellerId)}</cbc:ID></cac:SellersItemIdentification>");
                }

                sb.AppendLine($"              </cac:Item>");
                sb.AppendLine($"            </cac:DespatchLine>");
            }
        }

        sb.AppendLine(@"          </DespatchAdvice>");
    }

    private static ServiceResult<object> ParseSoapResponse(string soapXml, string action)
    {
        // BuildSoapRequest.action + "Result" = gerçek WSDL metot+dönüş elemanı adı (örn. GetInboxDespatchList + Result).
        // Tüm dönüş tipleri xsi:nil="true" ile hata/boş olabildiğinden hepsi için generic ayıklama denenir.
        try
        {
            var resultTag = action + "Result";

            // Matches the first occurrence of the text, case-insensitively, anywhere in the reply,
            // for example "GetInboxDespatchListResult". The start tag is then taken as the span
            // from the preceding '<' to the next '>'.
            var resultIdx = soapXml.IndexOf(resultTag, StringComparison.OrdinalIgnoreCase);
            if (resultIdx < 0)
            {
                return ServiceResult<object>.Failure($"SOAP yanıtında sonuç bulunamadı", null);
            }

            var tagStart = soapXml.LastIndexOf('<', resultIdx);
            var tagEnd = soapXml.IndexOf('>', resultIdx);

            if (tagStart < 0 || tagEnd < 0)
            {
                return ServiceResult<object>.Failure("SOAP XML parse hatası", null);
            }

            var tag = soapXml.Substring(tagStart, tagEnd + 1 - tagStart);
            // Only attributes on the result start tag are read here. IsSucceded="false" stops
            // parsing and returns the Message attribute as the error.
            var result = ExtractAttribute(tag, "IsSucceded");
            var message = ExtractAttribute(tag, "Message");

            if (result?.Equals("false", StringComparison.OrdinalIgnoreCase) == true)
            {
                return ServiceResult<object>.Failure(message ?? "Bilinmeyen hata");
            }

            // A self-closing result, such as a nil empty list, leaves the content empty, so later
            // branches have nothing to extract.
            var isSelfClosing = tag.EndsWith("/>");
            var contentXml = "";
            if (!isSelfClosing)
            {
                // Tries close tags with no prefix and with a:, b: and tns:, and stops at the first
                // found. A result element with any other prefix leaves the content empty.
                var possibleCloseTags = new[] { "", "a:", "b:", "tns:" };
                var endIdx = -1;
                foreach (var ns in possibleCloseTags)
                {
                    var closeTag = $"</{ns}{resultTag}>";
                    endIdx = soapXml.IndexOf(closeTag, tagEnd, StringComparison.OrdinalIgnoreCase);
                    if (endIdx > 0) break;
                }

                if (endIdx > tagEnd)
                {
                    contentXml = soapXml.Substring(tagEnd + 1, endIdx - (tagEnd + 1));
                }
            }

            // E-İrsaliye listesi sonucu (Valid/Items/Value şeması)
            if (action.Contains("List"))
            {
                // Boş liste xsi:nil="true" + self-closing olabilir → contentXml boş kalır
                if (contentXml.Contains("<Items>") || contentXml.IndexOf("<Value", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Reached only when the content has an `<Items>` element or a `<Value` start
                    // tag. Otherwise a list reply falls through to the later branches and ends as
                    // a status object, which list callers then receive as null data.
                    var resp = new DespatchListResponse
                    {
                        Despatches = new List<DespatchListItem>()
                    };

                    // Value element niteliklerinden sayfa bilgisi — gerçek <Value sınırına göre kes (tamamı değil)
                    var valueStart = contentXml.IndexOf("<Value", StringComparison.OrdinalIgnoreCase);
                    // Paging numbers are read from the attributes of the first Value start tag
                    // only; values that fail int.TryParse keep the default 0.
                    if (valueStart >= 0)
                    {
                        var valueEnd = contentXml.IndexOf('>', valueStart);
                        if (valueEnd > valueStart)
                        {
                            var valueTag = contentXml.Substring(valueStart, valueEnd + 1 - valueStart);
                            if (int.TryParse(ExtractAttribute(valueTag, "TotalCount"), out var tc)) resp.TotalCount = tc;
                            if (int.TryParse(ExtractAttribute(valueTag, "TotalPages"), out var tp)) resp.TotalPages = tp;
                            if (int.TryParse(ExtractAttribute(valueTag, "PageIndex"), out var pi)) resp.PageIndex = pi;
                            if (int.TryParse(ExtractAttribute(valueTag, "PageSize"), out var ps)) resp.PageSize = ps;
                        }
                    }

                    // Tüm Items öğelerini ayıkla
                    var searchPos = 0;
                    // Scans `<Items>`…`</Items>` pairs left to right. The 8 is the length of
                    // "</Items>", so each slice includes its closing tag and the search resumes
                    // just after it; Items tags with attributes or a prefix are not matched.
                    while (true)
                    {
                        var itemsStart = contentXml.IndexOf("<Items>", searchPos, StringComparison.OrdinalIgnoreCase);
                        if (itemsStart < 0) break;

                        var itemsEnd = contentXml.IndexOf("</Items>", itemsStart, StringComparison.OrdinalIgnoreCase);
                        if (itemsEnd < 0) break;

                        var itemXml = contentXml.Substring(itemsStart, itemsEnd + 8 - itemsStart);

                        // Sender and receiver are both filled from TargetTcknVkn and TargetTitle,
                        // so the direction comes from the caller's mapping, not from the reply.
                        var item = new DespatchListItem
                        {
                            Uuid = ExtractElement(itemXml, "DespatchId"),
                            DespatchNumber = ExtractElement(itemXml, "DespatchNumber"),
                            DespatchType = ExtractElement(itemXml, "TypeEnum") ?? ExtractElement(itemXml, "Type"),
                            SenderVknTckn = ExtractElement(itemXml, "TargetTcknVkn"),
                            SenderTitle = ExtractElement(itemXml, "TargetTitle"),
                            ReceiverVknTckn = ExtractElement(itemXml, "TargetTcknVkn"),
                            ReceiverTitle = ExtractElement(itemXml, "TargetTitle"),
                            Status = ExtractElement(itemXml, "StatusEnum") ?? ExtractElement(itemXml, "Status"),
                            StatusCode = int.TryParse(ExtractElement(itemXml, "StatusCode"), out var code) ? code : null,
                            EnvelopeId = ExtractElement(itemXml, "EnvelopeIdentifier"),
                            VehiclePlate = ExtractElement(itemXml, "VehiclePlateNumber"),
                            DriverName = ExtractElement(itemXml, "DriverName")
                        };

                        // DespatchDate uses IssueDate, or ActualDespatchDate when that is missing,
                        // parsed with the current culture.
                        if (DateTime.TryParse(ExtractElement(itemXml, "IssueDate") ?? ExtractElement(itemXml, "ActualDespatchDate"), out var dt)) item.DespatchDate = dt;
                        var createDateRaw = ExtractElement(itemXml, "CreateDateUtc") ?? ExtractElement(itemXml, "CreateDate");
                        // CreateDate is first read in the invariant culture as UTC and converted
                        // to server local time, so a value of 10:00Z becomes 13:00 on a UTC+3
                        // server. Only if that fails is it parsed as local time in the current
                        // culture.
                        if (DateTime.TryParse(createDateRaw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var createUtc))
                        {
                            item.CreatedDate = createUtc.ToLocalTime();
                        }
                        else if (DateTime.TryParse(createDateRaw, out var createLocal))
                        {
                            item.CreatedDate = createLocal;
                        }

                        if (DateTime.TryParse(ExtractElement(itemXml, "ActualDespatchDate"), out var actualDt)) item.ActualDespatchDate = actualDt;

                        resp.Despatches.Add(item);
                        searchPos = itemsEnd + 8;
                    }

                    // Value'den TotalCount gelmediyse liste uzunluğuna düş
                    if (resp.TotalCount == 0 && resp.Despatches.Count > 0)
                    {
                        // A reply with three Items and no TotalCount attribute reports TotalCount
                        // 3, while TotalPages stays 0.
                        resp.TotalCount = resp.Despatches.Count;
                    }

                    return ServiceResult<object>.Success(resp, message);
                }
            }

            // Alias listesi (GetDespatchUserAliases): her <Items> bir alias
            if (action == "GetDespatchUserAliases")
            {
                var aliasResp = new DespatchUserAliasResponse { Aliases = new List<EDespatchUserAlias>() };
                var aliasPos = 0;
                // Uses the same Items scanning as the list branch; each creation time is parsed in
                // the invariant culture, and missing or unparsable values become null.
                while ((aliasPos = contentXml.IndexOf("<Items>", aliasPos, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    var aliasEnd = contentXml.IndexOf("</Items>", aliasPos, StringComparison.OrdinalIgnoreCase);
                    if (aliasEnd < 0) break;
                    var itemXml = contentXml.Substring(aliasPos, aliasEnd + 8 - aliasPos);
                    aliasResp.Aliases.Add(new EDespatchUserAlias
                    {
                        Alias = ExtractElement(itemXml, "Alias"),
                        Title = ExtractElement(itemXml, "Title"),
                        Type = ExtractElement(itemXml, "Type"),
                        FirstCreationTime = DateTime.TryParse(ExtractElement(itemXml, "FirstCreationTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fct) ? fct : null,
                        AliasCreationTime = DateTime.TryParse(ExtractElement(itemXml, "AliasCreationTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var act) ? act : null
                    });
                    aliasPos = aliasEnd + 8;
                }

                return ServiceResult<object>.Success(aliasResp, message);
            }

            // Evet/hayır sonucu (IsEDespatchUser): <Value>true|false</Value>
            if (bool.TryParse(ExtractElement(contentXml, "Value"), out var flag))
            {
                // Checks run in a fixed order and the first match wins: list, aliases, a boolean
                // Value, Data or Content, Html or View, then the status fallback. Any other action
                // whose content holds `<Value>true</Value>` also ends here.
                return ServiceResult<object>.Success(flag, message);
            }

            // PDF / HTML şeması (Base64 metin)
            var dataContent = ExtractElement(contentXml, "Data") ?? ExtractElement(contentXml, "Content");
            // Data is checked before Content, and both before Html and View, so a reply carrying
            // several returns the first in that order.
            if (!string.IsNullOrEmpty(dataContent))
            {
                return ServiceResult<object>.Success(dataContent, message);
            }

            var htmlContent = ExtractElement(contentXml, "Html") ?? ExtractElement(contentXml, "View");
            if (!string.IsNullOrEmpty(htmlContent))
            {
                return ServiceResult<object>.Success(htmlContent, message);
            }

            // Durum sorgulama veya irsaliye gönderim sonucu
            var status = new DespatchStatusResponse
            {
                Status = ExtractElement(contentXml, "StatusEnum") ?? ExtractElement(contentXml, "Status") ?? (result == "true" ? "Başarılı" : "Bilinmiyor"),
                StatusDescription = ExtractElement(contentXml, "Message") ?? ExtractElement(contentXml, "StatusDescription") ?? message,
                EnvelopeId = ExtractElement(contentXml, "EnvelopeId"),
                GibResponseCode = ExtractElement(contentXml, "GibResponseCode"),
                GibResponseDescription = ExtractElement(contentXml, "GibResponseDescription")
            };

            // Status prefers StatusEnum, then Status, then "Başarılı" when IsSucceded was "true"
            // or "Bilinmiyor" otherwise. A DespatchId in the content is appended, giving for
            // example "Başarılı (ID: X1)".
            var despatchId = ExtractElement(contentXml, "DespatchId");
            if (!string.IsNullOrEmpty(despatchId))
            {
                status.Status += $" (ID: {despatchId})";
            }

            var statusCodeStr = ExtractElement(contentXml, "StatusCode");
            // A non-numeric StatusCode leaves the code unset.
            if (int.TryParse(statusCodeStr, out var statusCode))
            {
                status.StatusCode = statusCode;
            }

            // EnvelopeStatusCode is read as an attribute, from the content when that word appears
            // there and otherwise from the result start tag. A value found is appended to the
            // description in brackets.
            var envelopeStatusCode = ExtractAttribute(contentXml.Contains("EnvelopeStatusCode") ? contentXml : tag, "EnvelopeStatusCode");
            if (!string.IsNullOrEmpty(envelopeStatusCode))
            {
                status.StatusDescription += $" [Zarf Durum: {envelopeStatusCode}]";
            }

            // Status logs
            var logMessages = new List<string>();
            int searchIdx = 0;
            while (true)
            {
                // Both "<Logs" and "<a:Logs" openings are accepted. Each entry becomes "date |
                // action | message", with missing parts left blank, and the slice runs up to 20
                // characters past the closing tag so it includes that tag.
                var logStart = contentXml.IndexOf("<Logs", searchIdx, StringComparison.OrdinalIgnoreCase);
                if (logStart < 0)
                {
                    logStart = contentXml.IndexOf("<a:Logs", searchIdx, StringComparison.OrdinalIgnoreCase);
                }

                if (logStart < 0) break;

                var logEnd = contentXml.IndexOf("</Logs>", logStart, StringComparison.OrdinalIgnoreCase);
                if (logEnd < 0)
                {
                    logEnd = contentXml.IndexOf("</a:Logs>", logStart, StringComparison.OrdinalIgnoreCase);
                }

                if (logEnd < 0) break;

                var logXml = contentXml.Substring(logStart, Math.Min(logEnd + 20, contentXml.Length) - logStart);
                var dateTime = ExtractElement(logXml, "DateTime") ?? ExtractElement(logXml, "Date");
                var actionType = ExtractElement(logXml, "ActionType") ?? ExtractElement(logXml, "Action");
                var msg = ExtractElement(logXml, "Message") ?? ExtractElement(logXml, "Description");

                logMessages.Add($"{dateTime} | {actionType} | {msg}");
                // Resumes 10 characters past the start of the closing tag, beyond both closing
                // forms, so the same entry is not read twice.
                searchIdx = logEnd + 10;
            }

            if (logMessages.Count > 0)
            {
                // When log entries exist they replace any GibResponseDescription read earlier, one
                // entry per line.
                status.GibResponseDescription = string.Join("\n", logMessages);
            }

            return ServiceResult<object>.Success(status, message);
        }
        catch (Exception ex)
        {
            return ServiceResult<object>.Failure($"SOAP parse hatası: {ex.Message}");
        }
    }

    private static string? ExtractAttribute(string tag, string attrName)
    {
        // Plain case-insensitive substring search for name="…", so the first attribute whose name
        // ends with the given name matches; searching "Message" also matches ErrorMessage="x" if
        // that comes first. An empty value returns null.
        var search = attrName + "=\"";
        var start = tag.IndexOf(search, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;

        start += search.Length;
        var end = tag.IndexOf('"', start);
        return end > start ? tag.Substring(start, end - start) : null;
    }

    private static string? ExtractElement(string xml, string elementName)
    {
        // Only start tags written exactly as `<name>` match, with no attributes; prefixes are
        // tried in the order none, a:, b:, tns:. The first prefix whose start tag exists decides
        // the result even if its close tag is missing, the text is trimmed and may contain nested
        // markup, and `<Value></Value>` gives null.
        var possibleNamespaces = new[] { "", "a:", "b:", "tns:" };
        foreach (var ns in possibleNamespaces)
        {
            var startTag = $"<{ns}{elementName}>";
            var endTag = $"</{ns}{elementName}>";

            var start = xml.IndexOf(startTag, StringComparison.OrdinalIgnoreCase);
            if (start >= 0)
            {
                start += startTag.Length;
                var end = xml.IndexOf(endTag, start, StringComparison.OrdinalIgnoreCase);
                return end > start ? xml.Substring(start, end - start).Trim() : null;
            }
        }
        return null;
    }

    private static string? ExtractSoapResult(string soapResponse, string action)
    {
        try
        {
            // Finds the result element with no prefix or the a: prefix and returns its trimmed
            // inner text, or null on any failure.
            var resultTag = action + "Result";

            var resultTagStart = soapResponse.IndexOf("<" + resultTag, StringComparison.OrdinalIgnoreCase);
            if (resultTagStart < 0)
            {
                resultTagStart = soapResponse.IndexOf("<a:" + resultTag, StringComparison.OrdinalIgnoreCase);
            }

            if (resultTagStart < 0) return null;

            var endTag1 = $"</{resultTag}>";
            var endTag2 = $"</a:{resultTag}>";

            var resultTagEnd = soapResponse.IndexOf(endTag1, resultTagStart, StringComparison.OrdinalIgnoreCase);
            if (resultTagEnd < 0)
            {
                resultTagEnd = soapResponse.IndexOf(endTag2, resultTagStart, StringComparison.OrdinalIgnoreCase);
            }

            if (resultTagEnd < 0) return null;

            // Bu kısmı Base64 str içerebileceği için çıkarıyoruz
            var contentStart = soapResponse.IndexOf('>', resultTagStart) + 1;
            var content = soapResponse.Substring(contentStart, resultTagEnd - contentStart).Trim();

            // CDATA varsa temizle
            if (content.StartsWith("<![CDATA["))
            {
                // Strips a CDATA wrapper by length: "<![CDATA[abc]]>" loses its first 9 and last 3
                // characters, leaving "abc".
                content = content.Substring(9, content.Length - 3 - 9);
            }

            return content;
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractSoapFault(string soapResponse)
    {
        try
        {
            // Returns the text of the first faultstring element, or "SOAP Fault" when there is
            // none or it is empty; the text is neither trimmed nor unescaped.
            var faultIdx = soapResponse.IndexOf("<faultstring", StringComparison.OrdinalIgnoreCase);
            if (faultIdx < 0) return "SOAP Fault";

            var start = soapResponse.IndexOf('>', faultIdx) + 1;
            var end = soapResponse.IndexOf("</faultstring>", start, StringComparison.OrdinalIgnoreCase);
            if (end <= start) return "SOAP Fault";

            return soapResponse.Substring(start, end - start);
        }
        catch
        {
            return "SOAP Fault (parse hatası)";
        }
    }
    #endregion
}
