using System;

namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Kullanıcı bazlı bildirim kaydı.
/// Hangi kullanıcının hangi bildirimi ne zaman okuduğunu tutar.
/// </summary>
public class UserNotification : BaseEntity
{
    /// <summary>Alıcı kullanıcı Id</summary>
    public int UserId { get; set; }

    /// <summary>Bildirim log Id</summary>
    public int NotificationLogId { get; set; }

    /// <summary>Navigation</summary>
    public virtual NotificationLog NotificationLog { get; set; }       

    /// <summary>Okundu mu?</summary>
    public bool IsRead { get; set; }

    /// <summary>Okunma zamanı</summary>
    public DateTime? ReadAt { get; set; }

    /// <summary>Arşivlendi mi?</summary>
    public bool IsArchived { get; set; }

    /// <summary>Arşivlenme zamanı</summary>
    public DateTime? ArchivedAt { get; set; }

    /// <summary>Silindi mi? (soft delete — kullanıcı kendi listesinden sildi)</summary>
    public bool IsDeleted { get; set; }

    /// <summary>Silinme zamanı</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>Sabitlenmiş mi? (listede en üstte göster)</summary>
    public bool IsPinned { get; set; }

    /// <summary>Kullanıcı yıldızladı mı?</summary>
    public bool IsStarred { get; set; }

    /// <summary>Action buton tıklandı mı? (bildirimden aksiyon alındı mı)</summary>
    public bool ActionTaken { get; set; }

    /// <summary>Aksiyon alınma zamanı</summary>
    public DateTime? ActionTakenAt { get; set; }

    /// <summary>Aksiyon sonucu (Approved, Rejected, Completed vb.)</summary>
    public string? ActionResult { get; set; }
}
