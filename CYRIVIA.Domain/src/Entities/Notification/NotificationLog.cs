namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>Gönderilen bildirimin kaydı; kullanıcının gelen kutusu (UserNotification) buna bağlanır.</summary>
public class NotificationLog : BaseEntity
{
    public int ChannelId { get; set; }
    public int UserId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public NotificationCategory Category { get; set; }
    public NotificationPriority Priority { get; set; }
    public NotificationStatus Status { get; set; }
    public DateTime? SentAt { get; set; }
    /// <summary>Bildirimin ilgili olduğu kaydın türü ve Id'si (ör. "QualityCall").</summary>
    public string? RelatedEntityType { get; set; }
    public int? RelatedEntityId { get; set; }
    public string? ReferenceNumber { get; set; }
    /// <summary>Bildirimin gerektirdiği iş tamamlandığında kim ve ne zaman kapattı.</summary>
    public int? CompletedByUserId { get; set; }
    public DateTime? CompletedDate { get; set; }
}
