namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim şablonu; TriggerEvent olayında Subject/Body içindeki {Degisken} yer tutucuları
/// doldurularak bildirim üretilir.
/// </summary>
public class NotificationTemplate : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public NotificationCategory Category { get; set; }
    public NotificationPriority DefaultPriority { get; set; }
    public int ChannelId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>Şablonda kullanılabilen değişkenler (JSON).</summary>
    public string? Variables { get; set; }
    public string? TriggerEvent { get; set; }
    public int? ExpiresInHours { get; set; }
    public bool IsScheduled { get; set; }
    public RecurrenceType RecurrenceType { get; set; }
    /// <summary>Zamanlanmış şablonlar için cron ifadesi.</summary>
    public string? RecurrencePattern { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? ActionUrl { get; set; }
    public string? ActionLabel { get; set; }
}
