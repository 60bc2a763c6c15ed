namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Календар на наличността на работния център
/// Отчита почивни дни, профилактики, извънредна работа
/// </summary>
public class WorkCenterCalendar : BaseEntity
{
    /// <summary>
    /// This holds one row per work center per date. Nothing here stops duplicate dates, so readers
    /// should not assume there is only one row.
    /// </summary>
    public int WorkCenterId { get; set; }
    public virtual WorkCenter WorkCenter { get; set; } = null!;

    /// <summary>
    /// Дата
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Начален час
    /// </summary>
    public TimeSpan? StartTime { get; set; }

    /// <summary>
    /// Краен час
    /// </summary>
    public TimeSpan? EndTime { get; set; }

    /// <summary>
    /// Налична капацитет този ден
    /// </summary>
    public decimal AvailableCapacity { get; set; }

    /// <summary>
    /// Планиран капацитет
    /// </summary>
    public decimal PlannedCapacity { get; set; }

    /// <summary>
    /// Използван капацитет (от завършени заявки)
    /// </summary>
    public decimal UsedCapacity { get; set; }

    /// <summary>
    /// Почивен ден
    /// </summary>
    public bool IsHoliday { get; set; }

    /// <summary>
    /// Ден за профилактика
    /// </summary>
    public bool IsMaintenance { get; set; }

    public string? Notes { get; set; }
}
