namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// A packaging recipe that can turn a finished production order's output into final products, with
/// what it yields and, where prices and standard costs are known, its revenue, cost and margin.
/// </summary>
public class PackagingOptionDto
{
    public int BOMId { get; set; }
    public string BOMCode { get; set; } = string.Empty;
    public string TargetSummary { get; set; } = string.Empty;
    public string OutputSummary { get; set; } = string.Empty;
    public decimal? Revenue { get; set; }
    public decimal? TotalCost { get; set; }
    public decimal? Profit { get; set; }
    public decimal? MarginPercent { get; set; }
    public decimal EfficiencyPercent { get; set; }
    public decimal PrimaryUnits { get; set; }
    public string PrimaryUnitText { get; set; } = string.Empty;
    public double Score { get; set; }
    public bool IsRecommended { get; set; }
}
