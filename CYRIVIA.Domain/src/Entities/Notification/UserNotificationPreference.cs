using System;

namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Kullanıcı bazlı bildirim tercihleri.
/// Her kullanıcı hangi bildirim şablonundan ne alıp almayacağını seçebilir.
/// Ör: "Fiyat değişikliği maili istemiyorum" veya "Depo bildirimlerini sessiz ol"
/// </summary>
public class UserNotificationPreference : BaseEntity
{
    /// <summary>Kullanıcı Id</summary>
    public int UserId { get; set; }

    /// <summary>Hangi bildirim şablonu için tercih (1 tercih = 1 şablon/event tipi)</summary>
    public int TemplateId { get; set; }

    /// <summary>Navigation</summary>
    public virtual NotificationTemplate? Template { get; set; }

    /// <summary>E-posta ile al? (true/false)</summary>
    public bool EmailEnabled { get; set; } = true;

    /// <summary>Push bildirimi al? (true/false)</summary>
    public bool PushEnabled { get; set; } = true;

    /// <summary>Uygulama içi (drawer) bildirim al? (true/false)</summary>
    public bool InAppEnabled { get; set; } = true;

    /// <summary>SMS ile al? (true/false)</summary>
    public bool SmsEnabled { get; set; }

    // ===== Daha İnce Ayar =====

    /// <summary>Bu tip bildirimleri sessize al?</summary>
    public bool IsMuted { get; set; }

    /// <summary>Mute ne zamana kadar aktif? (null = süresiz muted)</summary>
    public DateTime? MutedUntil { get; set; }

    /// <summary>Sessiz saat başlangıcı (örn: "22:00")</summary>
    public string? QuietHoursStart { get; set; }

    /// <summary>Sessiz saat bitişi (örn: "08:00")</summary>
    public string? QuietHoursEnd { get; set; }

    /// <summary>Digest (özet) modunda mı?</summary>
    public bool DigestEnabled { get; set; }

    /// <summary>Digest sıklığı: Hourly, Daily, Weekly</summary>
    public string? DigestFrequency { get; set; }
}
