using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Производствен план (седмичен/месечен)
/// </summary>
public class ProductionPlan : BaseEntity
{
    /// <summary>
    /// Номер на плана
    /// </summary>
    public string PlanNumber { get; set; } = null!;

    /// <summary>
    /// Име на плана
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// PlanStartDate and PlanEndDate bound the plan. For a weekly plan Week is set, and for a
    /// monthly plan Month is set. Year is described as monthly only, yet a week number also needs a
    /// year.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Тип на плана
    /// </summary>
    public ProductionPlanType Type { get; set; } = ProductionPlanType.Weekly;

    /// <summary>
    /// План: От дата
    /// </summary>
    public DateTime PlanStartDate { get; set; }

    /// <summary>
    /// План: До дата
    /// </summary>
    public DateTime PlanEndDate { get; set; }

    /// <summary>
    /// Година (за месечни планове)
    /// </summary>
    public int? Year { get; set; }

    /// <summary>
    /// Номер на седмица (за седмични планове)
    /// </summary>
    public int? Week { get; set; }

    /// <summary>
    /// Месец (за месечни планове)
    /// </summary>
    public int? Month { get; set; }

    public ProductionPlanStatus Status { get; set; } = ProductionPlanStatus.Draft;

    /// <summary>
    /// Дата на планиране
    /// </summary>
    public DateTime PlannedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Създадено от служител
    /// </summary>
    public int? PlannedById { get; set; }

    /// <summary>
    /// Дата на одобрение
    /// </summary>
    public DateTime? ApprovedAt { get; set; }

    /// <summary>
    /// Одобрено от служител
    /// </summary>
    public int? ApprovedById { get; set; }

    public string? ApprovalNotes { get; set; }

    /// <summary>
    /// Общо артикула в плана
    /// </summary>
    public int TotalItems { get; set; }

    /// <summary>
    /// Общо планирано количество
    /// </summary>
    public decimal TotalPlannedQuantity { get; set; }

    /// <summary>
    /// Общо необходим капацитет
    /// </summary>
    public decimal TotalCapacityRequired { get; set; }

    /// <summary>
    /// Включва текуща наличност в плана
    /// </summary>
    public bool ConsiderCurrentStock { get; set; } = true;

    /// <summary>
    /// Резервен запас (Safety Stock) - минимална наличност
    /// </summary>
    public decimal SafetyStock { get; set; }

    /// <summary>
    /// Време за влизане в наличност (Lead Time) - дни
    /// </summary>
    public int LeadTimeDays { get; set; }

    public string? Notes { get; set; }

    // ========== Navigation ==========
    public virtual ICollection<ProductionPlanDetail> Details { get; set; } = new List<ProductionPlanDetail>();


}

/// <summary>
/// Линия в производствен план
/// </summary>
public class ProductionPlanDetail : BaseEntity
{
    /// <summary>
    /// These are plain IDs with no navigation properties, so loading them never brings in the
    /// related rows.
    /// </summary>
    public int? BOMId { get; set; }
    public int? ShiftId { get; set; }
    public int? PackagingOrderId { get; set; }
    public int ProductionPlanId { get; set; }
    public virtual ProductionPlan ProductionPlan { get; set; } = null!;

    public int LineNumber { get; set; }

    public int ProductId { get; set; }
    public virtual MDM.Product Product { get; set; } = null!;

    /// <summary>
    /// Нетна заявка (от поръчки)
    /// </summary>
    public decimal DemandQuantity { get; set; }

    /// <summary>
    /// Планирано количество за производство
    /// </summary>
    public decimal PlannedQuantity { get; set; }

    /// <summary>
    /// Налиност към момента
    /// </summary>
    public decimal? CurrentStock { get; set; }

    /// <summary>
    /// Резерви
    /// </summary>
    public decimal? SafetyStock { get; set; }

    /// <summary>
    /// Изчислена нетна необходимост
    /// </summary>
    public decimal? NetRequirement { get; set; }

    public int UnitId { get; set; }
    public virtual MDM.Unit Unit { get; set; } = null!;

    /// <summary>
    /// Планирана дата старт
    /// </summary>
    public DateTime PlannedStartDate { get; set; }

    /// <summary>
    /// Планирана дата край
    /// </summary>
    public DateTime PlannedEndDate { get; set; }

    /// <summary>
    /// Назначен работен център
    /// </summary>
    public int? WorkCenterId { get; set; }
    public virtual WorkCenter? WorkCenter { get; set; }

    /// <summary>
    /// Производствена линия
    /// </summary>
    public int? ProductionLineId { get; set; }

    public virtual ProductionLine? ProductionLine { get; set; }

    /// <summary>
    /// Приоритет
    /// </summary>
    public int Priority { get; set; } = 5;

    /// <summary>
    /// Технологичен маршрут
    /// </summary>
    public int? RoutingId { get; set; }
    public virtual Routing? Routing { get; set; }

    /// <summary>
    /// Необходим капацитет (часове)
    /// </summary>
    public decimal? RequiredCapacity { get; set; }

    /// <summary>
    /// Време за подготовка
    /// </summary>
    public decimal? SetupTime { get; set; }

    /// <summary>
    /// Време за изпълнение
    /// </summary>
    public decimal? RunTime { get; set; }

    /// <summary>
    /// Статус
    /// </summary>
    public int LineKind { get; set; } = 1;

    /// <summary>
    /// Производствена поръчка (след одобрение)
    /// </summary>
    public int? ProductionOrderId { get; set; }
    public virtual ProductionOrder? ProductionOrder { get; set; }

    /// <summary>
    /// Планът е одобрен
    /// </summary>
    public bool IsConfirmed { get; set; } = false;

    /// <summary>
    /// Пуснато в производство
    /// </summary>
    public bool IsReleased { get; set; } = false;

    /// <summary>
    /// Дата на пускане
    /// </summary>
    public DateTime? ReleasedAt { get; set; }

    public string? Notes { get; set; }
}
