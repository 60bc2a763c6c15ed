namespace CYRIVIA.Application.Interfaces.Quality;

/// <summary>
/// Muayene sonucunun girişi. Result serbest metindir ("approved"/"pass", "rejected"/"fail",
/// "conditional"); başka bir değer beklemede sayılır.
/// </summary>
public class CompleteInspectionRequest
{
    public string Result { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public int InspectedBy { get; set; }
}

/// <summary>Bekleyen (planlı veya süren) muayene emri satırı.</summary>
public class PendingInspectionDto
{
    public int InspectionOrderId { get; set; }
    public string InspectionNumber { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string LotNumber { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public int? AssignedInspectorId { get; set; }
}

/// <summary>Kalite kapısı panosu: günün sayıları, bekleyenler ve son haftanın eğilimi.</summary>
public class QualityDashboardDto
{
    public int PendingCount { get; set; }
    public int OverdueCount { get; set; }
    public int CompletedTodayCount { get; set; }
    public int ApprovedTodayCount { get; set; }
    public int RejectedTodayCount { get; set; }
    public decimal PassRate { get; set; }
    public List<PendingInspectionDto> RecentPending { get; set; } = new();
    public List<QualityTrendDto> WeeklyTrend { get; set; } = new();
}

/// <summary>Bir günün tamamlanan muayene sayıları.</summary>
public class QualityTrendDto
{
    public DateTime Date { get; set; }
    public int TotalInspected { get; set; }
    public int Approved { get; set; }
    public int Rejected { get; set; }
    public decimal PassRate { get; set; }
}
