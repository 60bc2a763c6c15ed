/*
 * Records a single run of a sync job, with start and end times, status, who ran it, duration and
 * record counts.
 */
namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// Bir senkronizasyon işinin tek çalıştırma kaydı.
/// </summary>
public class SyncJobLog : BaseEntity
{
    public int SyncJobId { get; set; }
    public virtual SyncJob? SyncJob { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// EndTime and DurationMs are both nullable, so a run without an end can leave them empty.
    /// </summary>
    public DateTime? EndTime { get; set; }
    public SyncStatus Status { get; set; }
    public string? ExecutedBy { get; set; }
    /// <summary>
    /// Stored in milliseconds. It is not computed here from StartTime and EndTime.
    /// </summary>
    public long? DurationMs { get; set; }
    public int TotalRecords { get; set; }
    /// <summary>
    /// ProcessedRecords is counted separately from SuccessRecords and FailedRecords. This class
    /// does not tie the three together.
    /// </summary>
    public int ProcessedRecords { get; set; }
    public int SuccessRecords { get; set; }
    public int FailedRecords { get; set; }
}
