/*
 * Carries the OEE dashboard payload: overall availability, performance and quality figures, trend
 * points by day, week and month, a per-line breakdown, and top downtime and quality lists. Each
 * headline figure is paired with a target value.
 */
namespace CYRIVIA.Application.DTOs.Production;

public class OEEDashboardDto
{
    public decimal OverallOEE { get; set; }
    public decimal Availability { get; set; }
    public decimal Performance { get; set; }
    public decimal Quality { get; set; }
    /// <summary>
    /// Every collection starts as an empty list. A dashboard with no data therefore shows empty
    /// lists, not null, unless a caller assigns null.
    /// </summary>
    public List<OEETrendDto> DailyTrend { get; set; } = new();
    public List<OEETrendDto> WeeklyTrend { get; set; } = new();
    public List<OEETrendDto> MonthlyTrend { get; set; } = new();
    public List<OEEByLineDto> ByProductionLine { get; set; } = new();
    public List<DowntimeReasonDto> TopDowntimeReasons { get; set; } = new();
    public List<QualityIssueDto> TopQualityIssues { get; set; } = new();

    // Targets
    public decimal TargetOEE { get; set; } = 85;
    /// <summary>
    /// If a caller does not set the targets, they default to 85, 90, 95 and 99. TargetOEE takes 85
    /// from the line above.
    /// </summary>
    public decimal TargetAvailability { get; set; } = 90;
    public decimal TargetPerformance { get; set; } = 95;
    public decimal TargetQuality { get; set; } = 99;
}

public class OEETrendDto
{
    public DateTime Date { get; set; }
    public decimal OEE { get; set; }
    public decimal Availability { get; set; }
    public decimal Performance { get; set; }
    public decimal Quality { get; set; }
}
