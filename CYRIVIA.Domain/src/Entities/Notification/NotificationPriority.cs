namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim önceliği
/// </summary>
public enum NotificationPriority
{
    /// <summary>
    /// Values rise with urgency and start at 1.
    /// </summary>
    Low = 1,
    Normal = 2,
    High = 3,
    Urgent = 4
}
