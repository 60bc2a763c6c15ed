/*
 * Defines the data shapes for production routings: a read model holding its ordered operations,
 * create and update inputs, and a paged filter. The read models work out their totals, counts and
 * activity flag on every read from the stored properties, so these stay consistent with whatever
 * values were assigned. Create and update inputs both carry operations as
 * CreateRoutingOperationDto, so an update supplies operations in the same shape as a create.
 */
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Application.DTOs.Production;

public class RoutingDto
{
    public int Id { get; set; }
    /// <summary>
    /// The null! initializer only silences nullable warnings. The property still holds null until
    /// something assigns it.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = null!;
    public string ProductName { get; set; } = null!;
    public string Version { get; set; } = null!;
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public RoutingStatus Status { get; set; }
    /// <summary>
    /// Returns the enum member name, so renaming a RoutingStatus member changes this text.
    /// </summary>
    public string StatusText => Status.ToString();
    public int? BOMId { get; set; }
    public string? BOMCode { get; set; }
    public decimal TotalSetupTime { get; set; }
    public decimal TotalRunTime { get; set; }
    public decimal TotalLeadTime { get; set; }
    public string? Notes { get; set; }
    public List<RoutingOperationDto> Operations { get; set; } = new();
    public int OperationCount => Operations.Count;
    /// <summary>
    /// Adds only setup and run time and ignores TotalLeadTime. For example, a setup of 10 and a run
    /// of 50 give 60.
    /// </summary>
    public decimal TotalCycleTime => TotalSetupTime + TotalRunTime;
    /// <summary>
    /// Active status alone is not enough: ValidTo must be null or later than the local
    /// DateTime.Now. The check runs on every read, so the result can change over time. ValidFrom is
    /// not checked.
    /// </summary>
    public bool IsActive => Status == RoutingStatus.Active && (ValidTo == null || ValidTo > DateTime.Now);
}

public class RoutingOperationDto
{
    public int Id { get; set; }
    public int RoutingId { get; set; }
    public int Sequence { get; set; }
    public string OperationCode { get; set; } = null!;
    public string OperationName { get; set; } = null!;
    public string? Description { get; set; }
    public int WorkCenterId { get; set; }
    public string WorkCenterCode { get; set; } = null!;
    public string WorkCenterName { get; set; } = null!;
    public int? AlternateWorkCenterId { get; set; }
    public string? AlternateWorkCenterCode { get; set; }
    public string? AlternateWorkCenterName { get; set; }
    public decimal SetupTime { get; set; }
    public decimal RunTime { get; set; }
    public decimal WaitTime { get; set; }
    public decimal MoveTime { get; set; }
    public decimal QueueTime { get; set; }
    /// <summary>
    /// Adds all five time components with no unit conversion. For example, 5 + 20 + 3 + 2 + 10
    /// gives 40.
    /// </summary>
    public decimal TotalTime => SetupTime + RunTime + WaitTime + MoveTime + QueueTime;
    public decimal BatchSize { get; set; }
    public decimal ScrapRate { get; set; }
    public decimal LaborCost { get; set; }
    public decimal MachineCost { get; set; }
    public decimal OverheadCost { get; set; }
    /// <summary>
    /// A plain sum of the three cost fields. Neither BatchSize nor ScrapRate scales it.
    /// </summary>
    public decimal TotalCost => LaborCost + MachineCost + OverheadCost;
    public bool IsSubcontracted { get; set; }
    public int? SubcontractorId { get; set; }
    public string? SubcontractorName { get; set; }
    public bool RequiresInspection { get; set; }
    public string? Notes { get; set; }
}

public class CreateRoutingDto
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public int ProductId { get; set; }
    public string Version { get; set; } = "1.0";
    /// <summary>
    /// DateTime.Today is read when the object is constructed, giving local midnight of that day.
    /// </summary>
    public DateTime ValidFrom { get; set; } = DateTime.Today;
    public DateTime? ValidTo { get; set; }
    public int? BOMId { get; set; }
    public string? Notes { get; set; }
    public List<CreateRoutingOperationDto> Operations { get; set; } = new();
}

public class CreateRoutingOperationDto
{
    public int Sequence { get; set; }
    public string OperationCode { get; set; } = null!;
    public string OperationName { get; set; } = null!;
    public string? Description { get; set; }
    public int WorkCenterId { get; set; }
    public int? AlternateWorkCenterId { get; set; }
    public decimal SetupTime { get; set; }
    public decimal RunTime { get; set; }
    public decimal WaitTime { get; set; }
    public decimal MoveTime { get; set; }
    public decimal QueueTime { get; set; }
    public decimal BatchSize { get; set; } = 1;
    public decimal ScrapRate { get; set; }
    public decimal LaborCost { get; set; }
    public decimal MachineCost { get; set; }
    public decimal OverheadCost { get; set; }
    public bool IsSubcontracted { get; set; }
    public int? SubcontractorId { get; set; }
    public bool RequiresInspection { get; set; }
    public string? Notes { get; set; }
}

public class UpdateRoutingDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Unlike the nullable fields, ValidFrom and Status cannot signal that no value was sent. An
    /// omitted value arrives as the type default.
    /// </summary>
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public RoutingStatus Status { get; set; }
    public int? BOMId { get; set; }
    public string? Notes { get; set; }
    public List<CreateRoutingOperationDto> Operations { get; set; } = new();
}

public class RoutingFilterDto
{
    public int? ProductId { get; set; }
    public string? Code { get; set; }
    public RoutingStatus? Status { get; set; }
    public bool? IsActive { get; set; }
    /// <summary>
    /// Paging defaults to the first page of 20 items. Null criteria put no limit on the results.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
