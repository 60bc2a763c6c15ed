/*
 * Defines the data shapes for work centers: a read model, a per-day capacity record, create and
 * update inputs, and a paged filter. The read model turns its stored daily capacity and percentage
 * rates into effective and available capacity. The per-day record compares planned load with
 * available capacity to give the remaining amount, utilization and overload. All derived values
 * are worked out on every read, so they follow any change to the underlying properties.
 */
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Application.DTOs.Production;

public class WorkCenterDto
{
    public int Id { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public WorkCenterType Type { get; set; }
    /// <summary>
    /// The text is the enum member name from ToString. Renaming a member changes it.
    /// </summary>
    public string TypeText => Type.ToString();
    public WorkCenterStatus Status { get; set; }
    public string StatusText => Status.ToString();
    public int? DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
    public string? Location { get; set; }
    public int? ProductionLineId { get; set; }
    public string? ProductionLineCode { get; set; }
    public string? ProductionLineName { get; set; }
    public decimal DailyCapacity { get; set; }
    public CapacityUnit CapacityUnit { get; set; }
    public string CapacityUnitText => CapacityUnit.ToString();
    public decimal EfficiencyRate { get; set; }
    public decimal UtilizationRate { get; set; }
    public TimeSpan? ShiftStartTime { get; set; }
    public TimeSpan? ShiftEndTime { get; set; }
    public int WorkingDaysPerWeek { get; set; }
    public decimal HourlyCost { get; set; }
    public decimal SetupCost { get; set; }
    public string? CostCenter { get; set; }
    public int MinOperators { get; set; }
    public int MaxOperators { get; set; }
    public string? RequiredSkills { get; set; }
    public DateTime? LastMaintenanceDate { get; set; }
    public DateTime? NextMaintenanceDate { get; set; }
    public int? MaintenanceIntervalDays { get; set; }
    /// <summary>
    /// The next date is compared with local midnight today. A value of 14:00 today is later than
    /// midnight, so it reads as not due until the next day.
    /// </summary>
    public bool IsMaintenanceDue => NextMaintenanceDate.HasValue && NextMaintenanceDate.Value <= DateTime.Today;
    public string? Notes { get; set; }
    /// <summary>
    /// EfficiencyRate is treated as a percentage. For example, a capacity of 200 at 85 gives 200 ×
    /// 0.85 = 170.
    /// </summary>
    public decimal EffectiveCapacity => DailyCapacity * (EfficiencyRate / 100);
    /// <summary>
    /// Takes away the used share of effective capacity, with UtilizationRate also treated as a
    /// percentage. For example, 170 at 40 gives 170 × 0.6 = 102. A rate above 100 makes the result
    /// negative.
    /// </summary>
    public decimal AvailableCapacity => EffectiveCapacity * (1 - (UtilizationRate / 100));
}

public class WorkCenterCapacityDto
{
    public int WorkCenterId { get; set; }
    public string WorkCenterCode { get; set; } = null!;
    public string WorkCenterName { get; set; } = null!;
    public DateTime Date { get; set; }
    public decimal AvailableCapacity { get; set; }
    public decimal PlannedCapacity { get; set; }
    public decimal UsedCapacity { get; set; }
    /// <summary>
    /// Uses PlannedCapacity rather than UsedCapacity. The result goes negative when the plan
    /// exceeds what is available.
    /// </summary>
    public decimal RemainingCapacity => AvailableCapacity - PlannedCapacity;
    /// <summary>
    /// This is planned over available as a percentage, not the stored rate on WorkCenterDto. For
    /// example, 80 planned of 100 gives 80. Zero or negative availability returns 0 instead of
    /// dividing.
    /// </summary>
    public decimal UtilizationRate => AvailableCapacity > 0 ? (PlannedCapacity / AvailableCapacity) * 100 : 0;
    public bool IsOverloaded => PlannedCapacity > AvailableCapacity;
    /// <summary>
    /// Only the excess beyond available capacity counts. For example, 120 planned against 100 gives
    /// 20; with no overload it is 0.
    /// </summary>
    public decimal OverloadAmount => IsOverloaded ? PlannedCapacity - AvailableCapacity : 0;
    public bool IsHoliday { get; set; }
    public bool IsMaintenance { get; set; }
    public string? Notes { get; set; }
}

public class CreateWorkCenterDto
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public WorkCenterType Type { get; set; } = WorkCenterType.Machine;
    public int? DepartmentId { get; set; }
    public string? Location { get; set; }
    public int? ProductionLineId { get; set; }
    public decimal DailyCapacity { get; set; }
    public CapacityUnit CapacityUnit { get; set; } = CapacityUnit.Piece;
    /// <summary>
    /// A default of 100 makes EffectiveCapacity equal DailyCapacity unless the caller sets another
    /// rate.
    /// </summary>
    public decimal EfficiencyRate { get; set; } = 100;
    public TimeSpan? ShiftStartTime { get; set; }
    public TimeSpan? ShiftEndTime { get; set; }
    public int WorkingDaysPerWeek { get; set; } = 5;
    public decimal HourlyCost { get; set; }
    public decimal SetupCost { get; set; }
    public string? CostCenter { get; set; }
    public int MinOperators { get; set; } = 1;
    public int MaxOperators { get; set; } = 1;
    public string? RequiredSkills { get; set; }
    public int? MaintenanceIntervalDays { get; set; }
    public string? Notes { get; set; }
}

public class UpdateWorkCenterDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The enum and numeric fields here are not nullable, so an omitted value arrives as the type
    /// default, such as 0. Only NextMaintenanceDate can be set here; LastMaintenanceDate has no
    /// field.
    /// </summary>
    public WorkCenterType Type { get; set; }
    public WorkCenterStatus Status { get; set; }
    public int? DepartmentId { get; set; }
    public string? Location { get; set; }
    public int? ProductionLineId { get; set; }
    public decimal DailyCapacity { get; set; }
    public CapacityUnit CapacityUnit { get; set; }
    public decimal EfficiencyRate { get; set; }
    public TimeSpan? ShiftStartTime { get; set; }
    public TimeSpan? ShiftEndTime { get; set; }
    public int WorkingDaysPerWeek { get; set; }
    public decimal HourlyCost { get; set; }
    public decimal SetupCost { get; set; }
    public string? CostCenter { get; set; }
    public int MinOperators { get; set; }
    public int MaxOperators { get; set; }
    public string? RequiredSkills { get; set; }
    public DateTime? NextMaintenanceDate { get; set; }
    public int? MaintenanceIntervalDays { get; set; }
    public string? Notes { get; set; }
}

public class WorkCenterFilterDto
{
    public WorkCenterType? Type { get; set; }
    public WorkCenterStatus? Status { get; set; }
    public int? ProductionLineId { get; set; }
    public int? DepartmentId { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// Paging defaults to the first page of 20 items. Criteria left null put no limit on the
    /// results.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
