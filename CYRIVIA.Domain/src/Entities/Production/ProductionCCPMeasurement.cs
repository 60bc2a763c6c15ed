namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Üretim emrinde bir kritik kontrol noktası (CCP) ölçümü: sıcaklık vb. değer, limitleri ve limit içinde olup olmadığı.
/// </summary>
public class ProductionCCPMeasurement : BaseEntity
{
    public int ProductionOrderId { get; set; }
    public int? BOMProductionParameterId { get; set; }
    public int? ProductionOrderStepId { get; set; }
    public string? StepName { get; set; }
    public string MeasurementType { get; set; } = "";
    public decimal MeasuredValue { get; set; }
    public string? Unit { get; set; }
    public decimal? MinLimit { get; set; }
    public decimal? MaxLimit { get; set; }
    public decimal? TargetValue { get; set; }
    public bool IsWithinLimits { get; set; }
    public DateTime MeasuredAt { get; set; }
    public string? MeasuredByName { get; set; }
    public int? MeasuredByUserId { get; set; }
    public int? ShiftId { get; set; }
    public string? Notes { get; set; }
}
