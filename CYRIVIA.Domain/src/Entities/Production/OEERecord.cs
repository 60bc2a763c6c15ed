namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Bir hattın bir gün/vardiyadaki OEE kaydı. Ham sayılar saklanır; oranlar (yüzde) bunlardan
/// hesaplanır ve veritabanına yazılmaz.
/// </summary>
public class OEERecord : BaseEntity
{
    public int ProductionLineId { get; set; }
    public virtual ProductionLine? ProductionLine { get; set; }
    public DateTime RecordDate { get; set; }
    public int? ShiftId { get; set; }

    /// <summary>Planlanan üretim süresi ve duruş, dakika.</summary>
    public int PlannedProductionTime { get; set; }
    public int DowntimeMinutes { get; set; }
    public int TheoreticalOutput { get; set; }
    public int ActualProducedCount { get; set; }
    public int GoodCount { get; set; }
    public int DefectCount { get; set; }
    public string? Notes { get; set; }
    public string? DowntimeReason { get; set; }

    /// <summary>Kullanılabilirlik: çalışılan süre / planlanan süre × 100.</summary>
    public decimal Availability => PlannedProductionTime > 0
        ? Math.Max(0, PlannedProductionTime - DowntimeMinutes) * 100m / PlannedProductionTime : 0m;

    /// <summary>Performans: gerçekleşen / teorik üretim × 100.</summary>
    public decimal PerformanceRate => TheoreticalOutput > 0 ? ActualProducedCount * 100m / TheoreticalOutput : 0m;

    /// <summary>Kalite: sağlam / gerçekleşen üretim × 100.</summary>
    public decimal QualityRate => ActualProducedCount > 0 ? GoodCount * 100m / ActualProducedCount : 0m;

    /// <summary>OEE = Kullanılabilirlik × Performans × Kalite, yüzde.</summary>
    public decimal OEEPercentage => Availability * PerformanceRate * QualityRate / 10000m;
}
