namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim kategorisi
/// </summary>
public enum NotificationCategory
{
    /// <summary>
    /// Alert, Reminder, Approval and Report are kinds of notice, unlike the business-area
    /// categories before them.
    /// </summary>
    System = 1,
    Order = 2,
    Production = 3,
    Inventory = 4,
    Quality = 5,
    Maintenance = 6,
    HR = 7,
    Finance = 8,
    Customer = 9,
    Supplier = 10,
    Alert = 11,
    Reminder = 12,
    Approval = 13,
    Report = 14,
    /// <summary>Kalite kontrol bildirimleri (Quality ile aynı).</summary>
    QualityControl = Quality
}
