using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Работен център/Машина
/// Единица за планиране на капацитет
/// </summary>
public class WorkCenter : BaseEntity
{
    // ========== Идентификация ==========

    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// New work centers default to the Machine type, 100% efficiency, 5 working days a week and the
    /// Available status.
    /// </summary>
    public WorkCenterType Type { get; set; } = WorkCenterType.Machine;

    // ========== Свързани обекти ==========

    public int? DepartmentId { get; set; }

    /// <summary>
    /// Производствена линия, към която принадлежи работният център
    /// </summary>
    public int? ProductionLineId { get; set; }
    public virtual ProductionLine? ProductionLine { get; set; }

    /// <summary>
    /// Физическо местоположение (цех, зона)
    /// </summary>
    public string? Location { get; set; }

    // ========== Капацитет ==========

    /// <summary>
    /// Дневен капацитет в същата мерна единица
    /// Например: 1000 бр/ден
    /// </summary>
    public decimal DailyCapacity { get; set; }

    /// <summary>
    /// DailyCapacity is read in this unit. Changing the unit without converting DailyCapacity
    /// changes what every stored capacity value means.
    /// </summary>
    public CapacityUnit CapacityUnit { get; set; } = CapacityUnit.Hour;

    /// <summary>
    /// Коефициент на ефективност (OEE фактор)
    /// 100% = перфектно представяне
    /// </summary>
    public decimal EfficiencyRate { get; set; } = 100;

    /// <summary>
    /// Текуща натовареност в проценти
    /// </summary>
    public decimal UtilizationRate { get; set; }

    // ========== Работно време ==========

    /// <summary>
    /// Стандартно работно време (от)
    /// </summary>
    public TimeSpan? ShiftStartTime { get; set; }

    /// <summary>
    /// Стандартно работно време (до)
    /// </summary>
    public TimeSpan? ShiftEndTime { get; set; }

    /// <summary>
    /// Дни от седмицата за работа
    /// </summary>
    public int WorkingDaysPerWeek { get; set; } = 5;

    // ========== Разходи ==========

    /// <summary>
    /// Часова ставка (лева/час)
    /// </summary>
    public decimal HourlyCost { get; set; }

    /// <summary>
    /// Разходи за подготовка (лева/час)
    /// </summary>
    public decimal SetupCost { get; set; }

    /// <summary>
    /// Код за разчет на разходи
    /// </summary>
    public string? CostCenter { get; set; }

    // ========== Оператори ==========

    /// <summary>
    /// Минимален брой оператори
    /// </summary>
    public int MinOperators { get; set; } = 1;

    /// <summary>
    /// Максимален брой оператори
    /// </summary>
    public int MaxOperators { get; set; } = 1;

    /// <summary>
    /// Изисквани умения/квалификации
    /// </summary>
    public string? RequiredSkills { get; set; }

    // ========== Статус ==========

    public WorkCenterStatus Status { get; set; } = WorkCenterStatus.Available;

    /// <summary>
    /// Дата на последна профилактика
    /// </summary>
    public DateTime? LastMaintenanceDate { get; set; }

    /// <summary>
    /// Дата на следваща профилактика
    /// </summary>
    public DateTime? NextMaintenanceDate { get; set; }

    /// <summary>
    /// Интервал между профилактики (дни)
    /// </summary>
    public int? MaintenanceIntervalDays { get; set; }

    // ========== Допълнително ==========

    public string? Notes { get; set; }

    // ========== Navigation ==========
    public virtual ICollection<RoutingOperation> RoutingOperations { get; set; } = new List<RoutingOperation>();
    /// <summary>
    /// Each calendar row covers one date and overrides the standard capacity and shift for that
    /// day.
    /// </summary>
    public virtual ICollection<WorkCenterCalendar> Calendars { get; set; } = new List<WorkCenterCalendar>();
    public virtual ICollection<ProductionPlanDetail> PlanDetails { get; set; } = new List<ProductionPlanDetail>();
}
