/*
 * Holds production analytics results with no logic: OEE and its factors per production line,
 * downtime minutes and occurrences per reason, and defect counts per quality issue.
 */
namespace CYRIVIA.Application.DTOs.Production;

public class OEEByLineDto
{
    public int ProductionLineId { get; set; }
    public string ProductionLineCode { get; set; } = string.Empty;
    public string ProductionLineName { get; set; } = string.Empty;
    /// <summary>
    /// Set independently of Availability, Performance and Quality; nothing here derives it from
    /// them.
    /// </summary>
    public decimal OEE { get; set; }
    public decimal Availability { get; set; }
    public decimal Performance { get; set; }
    public decimal Quality { get; set; }
    public int TotalRecords { get; set; }
}

public class DowntimeReasonDto
{
    public string Reason { get; set; } = string.Empty;
    public int TotalMinutes { get; set; }
    public int OccurrenceCount { get; set; }
    public decimal Percentage { get; set; }
}

public class QualityIssueDto
{
    public string Issue { get; set; } = string.Empty;
    public int DefectCount { get; set; }
    public decimal Percentage { get; set; }
}
