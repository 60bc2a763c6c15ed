namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim kanal tipi
/// </summary>
public enum NotificationChannelType
{
    /// <summary>
    /// Starts at 1, so 0 is not a defined channel.
    /// </summary>
    Email = 1,
    SMS = 2,
    Push = 3,
    InApp = 4,
    WhatsApp = 5,
    Telegram = 6,
    Teams = 7,
    Slack = 8
}
