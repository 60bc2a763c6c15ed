using System;

namespace CYRIVIA.Domain.Entities.Notification
{
    /// <summary>
    /// A notification that runs on a schedule, once or repeating, using one template. Recipients
    /// can come from RecipientUserIds, RecipientGroupId or both; neither field is required here.
    /// RecurrenceType decides whether CronExpression is read, and RecurrenceEndDate (when set)
    /// bounds the repeats. LastRunAt, NextRunAt, RunCount and LastRunStatus hold run state and
    /// start empty or zero on a new row, and IsEnabled starts true.
    /// </summary>
    public class ScheduledNotification : BaseEntity
    {
        /// <summary>Benzersiz kod (ör: "RECEIVING_REMINDER_DAILY")</summary>
        public string Code { get; set; } = null!;

        /// <summary>Gösterim adı</summary>
        public string Name { get; set; } = null!;

        /// <summary>Açıklama</summary>
        public string? Description { get; set; }

        /// <summary>Kullanılacak bildirim şablonu</summary>
        public int TemplateId { get; set; }

        /// <summary>Navigation</summary>
        public virtual NotificationTemplate Template { get; set; } = null!;

        /// <summary>Çalıştırılacak tarih/saat</summary>
        public DateTime ScheduledAt { get; set; }

        /// <summary>Tekrarlama tipi</summary>
        public RecurrenceType RecurrenceType { get; set; }

        /// <summary>
        /// Cron ifadesi (ör: "0 0 8 * * ?" → her gün 08:00)
        /// Sadece RecurrenceType=Cron iken kullanılır.
        /// </summary>
        public string? CronExpression { get; set; }

        /// <summary>Tekrarlama bitiş tarihi (null ise süresiz)</summary>
        public DateTime? RecurrenceEndDate { get; set; }

        /// <summary>Hedef kullanıcı Id'leri (virgülle ayrılmış, ör: "1,2,3")</summary>
        public string? RecipientUserIds { get; set; }

        /// <summary>Hedef grup Id</summary>
        public int? RecipientGroupId { get; set; }

        /// <summary>Navigation</summary>
        public virtual NotificationGroup? RecipientGroup { get; set; }

        /// <summary>Template'e geçirilecek dinamik veriler (JSON)</summary>
        public string? DataPayload { get; set; }

        /// <summary>Son çalışma zamanı</summary>
        public DateTime? LastRunAt { get; set; }

        /// <summary>Sonraki çalışma zamanı</summary>
        public DateTime? NextRunAt { get; set; }

        /// <summary>Toplam çalışma sayısı</summary>
        public int RunCount { get; set; }

        /// <summary>Son çalışmanın durumu (Success, Failed)</summary>
        public string? LastRunStatus { get; set; }

        /// <summary>Aktif mi?</summary>
        public bool IsEnabled { get; set; } = true;
    }
}
