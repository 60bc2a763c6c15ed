/*
 * Integration settings enums: integrator vendor, integration and sync states, sync direction, HTTP
 * verb, authentication scheme, log level and webhook event kind. Most start at 0 with explicit
 * numbers; IntegratorType starts at 1 and puts Other at 99, and HttpMethod has no explicit numbers
 * at all.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// Entegratör tipi
/// </summary>
public enum IntegratorType
{
    [Description("Gartevia")]
    Gartevia = 1,
    [Description("Logo")]
    Logo = 2,
    [Description("Foriba")]
    Foriba = 3,
    [Description("Mikro")]
    Mikro = 4,
    [Description("Diğer")]
    Other = 99,
    /// <summary>
    /// GarteviaEInvoice is an alias sharing 1 with Gartevia and has no Description attribute of its
    /// own.
    /// </summary>
    GarteviaEInvoice = Gartevia
}

/// <summary>
/// Entegrasyon durumu
/// </summary>
public enum IntegrationStatus
{
    [Description("Aktif")]
    Active = 0,
    [Description("Pasif")]
    Inactive = 1,
    [Description("Hata")]
    Error = 2,
    [Description("Bakımda")]
    Maintenance = 3,
    [Description("Test")]
    Testing = 4
}

/// <summary>
/// HTTP Metodu
/// </summary>
public enum HttpMethod
{
    /// <summary>
    /// No explicit numbers, so GET is 0 through DELETE 4 in declared order; reordering changes any
    /// stored number.
    /// </summary>
    GET,
    POST,
    PUT,
    PATCH,
    DELETE
}

/// <summary>
/// Authentication türü
/// </summary>
public enum AuthenticationType
{
    [Description("Yok")]
    None = 0,
    [Description("API Anahtarı")]
    ApiKey = 1,
    [Description("Temel Kimlik Doğrulama")]
    BasicAuth = 2,
    [Description("Bearer Token")]
    BearerToken = 3,
    [Description("OAuth2")]
    OAuth2 = 4,
    /// <summary>
    /// Custom is 99, not 5, so a numeric range check over 0 to 4 excludes it.
    /// </summary>
    [Description("Özel")]
    Custom = 99
}

/// <summary>
/// Senkronizasyon durumu
/// </summary>
public enum SyncStatus
{
    [Description("Beklemede")]
    Pending = 0,
    [Description("Çalışıyor")]
    Running = 1,
    [Description("Tamamlandı")]
    Completed = 2,
    [Description("Başarısız")]
    Failed = 3,
    [Description("İptal")]
    Cancelled = 4
}

/// <summary>
/// Senkronizasyon yönü
/// </summary>
public enum SyncDirection
{
    [Description("İçe Aktarım")]
    Import = 0,
    [Description("Dışa Aktarım")]
    Export = 1,
    [Description("Çift Yönlü")]
    Bidirectional = 2
}

/// <summary>
/// Log seviyesi
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Severity rises with the number, from Debug 0 to Critical 4, so numeric comparison can filter
    /// by level.
    /// </summary>
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Critical = 4
}

/// <summary>
/// Webhook event tipi
/// </summary>
public enum WebhookEventType
{
    Created = 0,
    Updated = 1,
    Deleted = 2,
    StatusChanged = 3,
    Custom = 4
}
