/*
 * Defines a notification channel by code, name and channel type, with a flag marking it as the
 * default.
 */
namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>Bildirim kanalı (uygulama içi, e-posta, SMS...).</summary>
public class NotificationChannel : BaseEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public NotificationChannelType ChannelType { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// A plain flag. Nothing here keeps it unique across channels.
    /// </summary>
    public bool IsDefault { get; set; }
}
