/*
 * A plain task record that defaults to NOT_STARTED and NORMAL. ProgressPercentage, Status and
 * CompletedDate are stored independently, so nothing here keeps progress within a range or matched
 * to completion.
 */
namespace CYRIVIA.Domain.Entities.Communication;

/// <summary>
/// Kullanıcıya atanmış görev (Communication.UserTasks); atayan ve atanan kullanıcı kimlikleri düz
/// sayılardır.
/// </summary>
public class UserTask : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int AssignedById { get; set; }
    public int AssignedToId { get; set; }
    public UserTaskStatus Status { get; set; } = UserTaskStatus.NOT_STARTED;
    public UserTaskPriority Priority { get; set; } = UserTaskPriority.NORMAL;
    public DateTime? DueDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public string? Category { get; set; }
    public string? Notes { get; set; }
    public int ProgressPercentage { get; set; }
    /// <summary>
    /// The related record is identified only by a type string and an id, with no navigation
    /// property.
    /// </summary>
    public string? RelatedEntityType { get; set; }
    public int? RelatedEntityId { get; set; }
}
