/*
 * Notification delivery states numbered 1 to 6; zero matches no member.
 */
namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim durumu
/// </summary>
public enum NotificationStatus
{
    Pending = 1,
    Sent = 2,
    Delivered = 3,
    Read = 4,
    Failed = 5,
    Cancelled = 6
}
