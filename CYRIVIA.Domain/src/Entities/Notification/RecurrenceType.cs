namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Tekrarlama tipi
/// </summary>
public enum RecurrenceType
{
    /// <summary>
    /// None is 0, so an unset recurrence means it does not repeat.
    /// </summary>
    None = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Yearly = 4,
    Custom = 5
}
