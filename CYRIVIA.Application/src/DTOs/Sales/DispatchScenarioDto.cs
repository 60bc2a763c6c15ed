/*
 * Request and result shapes for dispatch scenario suggestions. A request carries a pool filter,
 * candidate vehicle ids and limits. A set returns scenarios with pool totals and warnings; each
 * scenario holds one list per vehicle, and each list holds order lines. The types only hold data,
 * except one display property on the scenario that formats the average fill. Every collection and
 * reference-typed member with an initializer starts non-null, so callers can iterate or append
 * warnings without null checks.
 */
namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Sevkiyat Asistanı senaryo istek/sonuç DTO'ları: aktif havuz üzerinde kural tabanlı
/// senaryo önerileri. Ağırlık/hacim eksikse alan 0 + uyarı; araç kapasitesi
/// yoksa doluluk% o araç için null + uyarı.
/// </summary>
public class DispatchScenarioRequestDto
{
    /// <summary>
    /// Starts as an empty filter, so a newly constructed request never holds a null filter.
    /// </summary>
    public DispatchPoolFilterDto Filter { get; set; } = new();
    public List<int> VehicleIds { get; set; } = new();
    /// <summary>
    /// Defaults to 3 when the caller does not set it; the value is only carried here, and no range
    /// is enforced on it in this type.
    /// </summary>
    public int MaxLists { get; set; } = 3;
    public bool AllowPartialLines { get; set; } = true;
}

/// <summary>Senaryo listesindeki sipariş satırı.</summary>
public class DispatchScenarioLineDto
{
    public int SalesOrderDetailId { get; set; }
    public int SalesOrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string StopName { get; set; } = "";
    public string StopKey { get; set; } = "";
    public int Cases { get; set; }
    public decimal Quantity { get; set; }
    public bool IsPartial { get; set; }
}

/// <summary>Bir araca önerilen yükleme listesi.</summary>
public class DispatchScenarioListDto
{
    public int? VehicleId { get; set; }
    public string VehiclePlate { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public decimal? CapacityM3 { get; set; }
    public int? CapacityPallets { get; set; }
    public decimal? CapacityKg { get; set; }
    public int Cases { get; set; }
    public decimal WeightKg { get; set; }
    public decimal VolumeM3 { get; set; }
    public decimal Pallets { get; set; }
    /// <summary>
    /// Null and 0 are different states here: 0 is a real computed fill, while null means no
    /// percentage was computed for this list.
    /// </summary>
    public decimal? FillPercent { get; set; }
    public string? FillMeasure { get; set; }
    /// <summary>
    /// Together with FillMeasure, these flags qualify FillPercent rather than replace it; nothing
    /// in the type keeps them consistent with each other or with the capacity fields.
    /// </summary>
    public bool FillIsLowerBound { get; set; }
    public bool IsOverCapacity { get; set; }
    public bool CapacityUnknown { get; set; }
    public string? ZoneName { get; set; }
    public DateTime? TargetDeliveryDate { get; set; }
    public int StopCount { get; set; }
    public int OrderCount { get; set; }
    public List<DispatchScenarioLineDto> Lines { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Tek bir senaryo önerisi.</summary>
public class DispatchScenarioDto
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Rationale { get; set; } = "";
    public List<DispatchScenarioListDto> Lists { get; set; } = new();
    /// <summary>
    /// Read by FillDisplay: a value above 0 is shown with at most one decimal and a % prefix, using
    /// the current culture's decimal separator, e.g. 72.34 gives "%72.3" and 80 gives "%80"; 0 or a
    /// negative value shows "—".
    /// </summary>
    public decimal AvgFillPercent { get; set; }
    public int VehicleCount { get; set; }
    public int CoveredLines { get; set; }
    public int CoveredCases { get; set; }
    public int StopCount { get; set; }
    public int ZoneSpread { get; set; }
    public int OverdueCovered { get; set; }
    public int LatestOverdueDays { get; set; }
    public List<string> Warnings { get; set; } = new();

    /// <summary>Ortalama doluluk gösterimi; doluluk yoksa "—".</summary>
    public string FillDisplay => AvgFillPercent > 0 ? $"%{AvgFillPercent:0.#}" : "—";
}

/// <summary>Senaryo seti + havuz toplamları.</summary>
public class DispatchScenarioSetDto
{
    public List<DispatchScenarioDto> Scenarios { get; set; } = new();
    public DispatchPoolTotalsDto PoolTotals { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
