using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// Dış sistem entegrasyonu (Muhasebe, E-Fatura, vb.)
/// </summary>
public class ExternalSystem : BaseEntity
{
    /// <summary>
    /// Sistem kodu (Ör: BANALYTICA, MIKRO)
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string SystemCode { get; set; } = string.Empty;

    /// <summary>
    /// Sistem adı
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string SystemName { get; set; } = string.Empty;

    /// <summary>
    /// Açıklama
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Base URL
    /// </summary>
    [MaxLength(500)]
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Kimlik doğrulama türü
    /// </summary>
    public AuthenticationType AuthType { get; set; }

    /// <summary>
    /// Auth konfigürasyon (JSON)
    /// </summary>
    [MaxLength(500)]
    public string? AuthConfig { get; set; }

    /// <summary>
    /// Durum
    /// </summary>
    public IntegrationStatus Status { get; set; } = IntegrationStatus.Active;

    /// <summary>
    /// Timeout (saniye)
    /// </summary>
    public int? TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Retry sayısı
    /// </summary>
    public int? RetryCount { get; set; } = 3;

    /// <summary>
    /// Kontakt kişi
    /// </summary>
    [MaxLength(100)]
    public string? ContactPerson { get; set; }

    /// <summary>
    /// E-posta
    /// </summary>
    [MaxLength(200)]
    public string? ContactEmail { get; set; }

    /// <summary>
    /// Son senkronizasyon tarihi
    /// </summary>
    public DateTime? LastSyncDate { get; set; }

    // Navigation Properties
    
    /// <summary>
    /// Endpoint'ler
    /// </summary>
    public virtual ICollection<IntegrationEndpoint> Endpoints { get; set; } = new List<IntegrationEndpoint>();

    /// <summary>
    /// Webhook subscriptions
    /// </summary>
    public virtual ICollection<WebhookSubscription> WebhookSubscriptions { get; set; } = new List<WebhookSubscription>();

    /// <summary>
    /// Sync jobs
    /// </summary>
    public virtual ICollection<SyncJob> SyncJobs { get; set; } = new List<SyncJob>();

    /// <summary>
    /// API keys
    /// </summary>
    public virtual ICollection<ApiKey> ApiKeys { get; set; } = new List<ApiKey>();
}

/// <summary>
/// Entegrasyon endpoint'i
/// </summary>
public class IntegrationEndpoint : BaseEntity
{
    /// <summary>
    /// Dış sistem ID
    /// </summary>
    public int ExternalSystemId { get; set; }

    /// <summary>
    /// Endpoint kodu
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string EndpointCode { get; set; } = string.Empty;

    /// <summary>
    /// Endpoint adı
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string EndpointName { get; set; } = string.Empty;

    /// <summary>
    /// Endpoint path
    /// </summary>
    [Required]
    [MaxLength(500)]
    public string EndpointPath { get; set; } = string.Empty;

    /// <summary>
    /// HTTP method
    /// </summary>
    public HttpMethod Method { get; set; }

    /// <summary>
    /// Request template
    /// </summary>
    [MaxLength(2000)]
    public string? RequestTemplate { get; set; }

    /// <summary>
    /// Response mapping (JSON)
    /// </summary>
    [MaxLength(2000)]
    public string? ResponseMapping { get; set; }

    /// <summary>
    /// Header'lar
    /// </summary>
    [MaxLength(500)]
    public string? Headers { get; set; }

    /// <summary>
    /// Request format
    /// </summary>
    public DataFormat RequestFormat { get; set; }

    /// <summary>
    /// Response format
    /// </summary>
    public DataFormat ResponseFormat { get; set; }

    /// <summary>
    /// Açıklama
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Cache süresi (dakika)
    /// </summary>
    public int? CacheMinutes { get; set; }

    // Navigation Properties
    
    /// <summary>
    /// External system
    /// </summary>
    [ForeignKey(nameof(ExternalSystemId))]
    public virtual ExternalSystem ExternalSystem { get; set; } = null!;

    /// <summary>
    /// Logs
    /// </summary>
    public virtual ICollection<IntegrationLog> Logs { get; set; } = new List<IntegrationLog>();

    /// <summary>
    /// Data mappings
    /// </summary>
    public virtual ICollection<DataMapping> DataMappings { get; set; } = new List<DataMapping>();
}

/// <summary>
/// Entegrasyon logu (PostgreSQL'de tutulacak - performans için)
/// </summary>
public class IntegrationLog : BaseEntity
{
    /// <summary>
    /// Endpoint ID
    /// </summary>
    public int EndpointId { get; set; }

    /// <summary>
    /// Execution time
    /// </summary>
    public DateTime ExecutionTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Log level
    /// </summary>
    public LogLevel Level { get; set; } = LogLevel.Info;

    /// <summary>
    /// Request URL
    /// </summary>
    [MaxLength(500)]
    public string? RequestUrl { get; set; }

    /// <summary>
    /// Request body
    /// </summary>
    public string? RequestBody { get; set; }

    /// <summary>
    /// Response body
    /// </summary>
    public string? ResponseBody { get; set; }

    /// <summary>
    /// Status code
    /// </summary>
    public int? StatusCode { get; set; }

    /// <summary>
    /// Duration (ms)
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    [MaxLength(1000)]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Correlation ID
    /// </summary>
    [MaxLength(100)]
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Executed by
    /// </summary>
    [MaxLength(100)]
    public string? ExecutedBy { get; set; }

    // Navigation Properties
    
    /// <summary>
    /// Endpoint
    /// </summary>
    [ForeignKey(nameof(EndpointId))]
    public virtual IntegrationEndpoint Endpoint { get; set; } = null!;
}

/// <summary>
/// Webhook subscription/configuration
/// </summary>
public class WebhookSubscription : BaseEntity
{
    /// <summary>
    /// Subscription code
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string SubscriptionCode { get; set; } = string.Empty;

    /// <summary>
    /// Subscription name
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string SubscriptionName { get; set; } = string.Empty;

    /// <summary>
    /// Callback URL (where to send webhook)
    /// </summary>
    [Required]
    [MaxLength(500)]
    public string CallbackUrl { get; set; } = string.Empty;

    /// <summary>
    /// External system ID (optional - for system-specific webhooks)
    /// </summary>
    public int? ExternalSystemId { get; set; }

    /// <summary>
    /// Event type to subscribe to
    /// </summary>
    public WebhookEventType EventType { get; set; }

    /// <summary>
    /// Entity type (ISalesOrder, IContact, etc.)
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string EntityType { get; set; } = string.Empty;

    /// <summary>
    /// Webhook secret
    /// </summary>
    [MaxLength(500)]
    public string? Secret { get; set; }

    /// <summary>
    /// Retry count
    /// </summary>
    public int? RetryCount { get; set; } = 3;

    /// <summary>
    /// Timeout (seconds)
    /// </summary>
    public int? TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Last triggered
    /// </summary>
    public DateTime? LastTriggeredDate { get; set; }

    /// <summary>
    /// Success count
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// Failure count
    /// </summary>
    public int FailureCount { get; set; }

    /// <summary>
    /// Description
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    // Navigation Properties
    
    /// <summary>
    /// External system
    /// </summary>
    [ForeignKey(nameof(ExternalSystemId))]
    public virtual ExternalSystem? ExternalSystem { get; set; }

    /// <summary>
    /// Webhook logs
    /// </summary>
    public virtual ICollection<WebhookLog> Logs { get; set; } = new List<WebhookLog>();
}

/// <summary>
/// Webhook triggered event log
/// </summary>
public class WebhookLog : BaseEntity
{
    /// <summary>
    /// Subscription ID
    /// </summary>
    public int SubscriptionId { get; set; }

    /// <summary>
    /// Event type
    /// </summary>
    public WebhookEventType EventType { get; set; }

    /// <summary>
    /// Entity ID
    /// </summary>
    public int? EntityId { get; set; }

    /// <summary>
    /// Entity type
    /// </summary>
    [MaxLength(100)]
    public string? EntityType { get; set; }

    /// <summary>
    /// Payload (JSON)
    /// </summary>
    public string? Payload { get; set; }

    /// <summary>
    /// Response status code
    /// </summary>
    public int? StatusCode { get; set; }

    /// <summary>
    /// Response body
    /// </summary>
    public string? Response { get; set; }

    /// <summary>
    /// Duration (ms)
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>
    /// Success
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    [MaxLength(1000)]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Retry attempt
    /// </summary>
    public int RetryAttempt { get; set; }

    /// <summary>
    /// Triggered at
    /// </summary>
    public DateTime TriggeredAt { get; set; } = DateTime.UtcNow;

    // Navigation Properties
    
    /// <summary>
    /// Subscription
    /// </summary>
    [ForeignKey(nameof(SubscriptionId))]
    public virtual WebhookSubscription Subscription { get; set; } = null!;
}
