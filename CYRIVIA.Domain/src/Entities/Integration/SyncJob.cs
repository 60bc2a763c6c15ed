/*
 * Defines a sync job against one external system, with an entity type, a direction and an optional
 * schedule. The outcome of its latest run (date, status, record counts) is kept on the job itself.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>Dış sistemle veri senkronizasyon işi; son çalışmanın sonucu üzerinde tutulur.</summary>
public class SyncJob : BaseEntity
{
    public string JobCode { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int ExternalSystemId { get; set; }
    [ForeignKey(nameof(ExternalSystemId))]
    public virtual ExternalSystem ExternalSystem { get; set; } = null!;
    /// <summary>Senkronize edilen varlık türü (ör. "Product").</summary>
    public string? EntityType { get; set; }
    public SyncDirection Direction { get; set; }
    /// <summary>
    /// IsScheduled and CronExpression are separate fields. This class neither checks one against
    /// the other nor validates the expression text.
    /// </summary>
    public bool IsScheduled { get; set; }
    public string? CronExpression { get; set; }
    public DateTime? LastRunDate { get; set; }
    public SyncStatus LastStatus { get; set; }
    /// <summary>
    /// These counters hold the latest run's figures. Each run's own record is a SyncJobLog row.
    /// </summary>
    public int TotalRecords { get; set; }
    public int SuccessRecords { get; set; }
    public int FailedRecords { get; set; }
}
