namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// План за капацитет на работен център за период
/// </summary>
public class CapacityPlan : BaseEntity
{
    /// <summary>
    /// Both WorkCenterId and ProductionLineId are optional, so a row may plan a work center, a
    /// line, or neither.
    /// </summary>
    public int? WorkCenterId { get; set; }
    public virtual WorkCenter? WorkCenter { get; set; }

    public int? ProductionLineId { get; set; }
    public virtual ProductionLine? ProductionLine { get; set; }

    /// <summary>
    /// Година
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Месец
    /// </summary>
    public int Month { get; set; }

    /// <summary>
    /// Номер на седмица
    /// </summary>
    public int? Week { get; set; }

    /// <summary>
    /// Дата (за дневен план)
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>
    /// Доступен капацитет този период
    /// </summary>
    public decimal AvailableCapacity { get; set; }

    /// <summary>
    /// Планиран капацитет
    /// </summary>
    public decimal PlannedCapacity { get; set; }

    /// <summary>
    /// Заредено капацитет (реално)
    /// </summary>
    public decimal LoadedCapacity { get; set; }

    /// <summary>
    /// Остатък от капацитет
    /// </summary>
    public decimal RemainingCapacity { get; set; }

    /// <summary>
    /// Процент натовареност
    /// </summary>
    public decimal UtilizationRate { get; set; }

    // ========== Bottleneck ==========

    /// <summary>
    /// Достигнато bottleneck ниво
    /// </summary>
    public bool IsOverloaded { get; set; }

    /// <summary>
    /// OverloadAmount is the capacity above what is available, meaningful when IsOverloaded is
    /// true. For example, a load of 120 against 100 available gives 20.
    /// </summary>
    public decimal OverloadAmount { get; set; }

    /// <summary>
    /// Действие за преформатиране
    /// </summary>
    public string? OverloadAction { get; set; }

    public string? Notes { get; set; }
}
