/*
 * Input model for the batch manufacturing record PDF. It holds the order header, recipe and
 * assignment names, planned against actual quantities and times, and four child lists:
 * consumptions, CCP measurements, produced batches and retention samples. It is filled before
 * rendering and computes nothing itself, so yield and waste percentages arrive as stored values.
 */
namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Parti üretim kaydı (BMR) PDF'inin verisi: üretim emri, reçete, miktar/zaman bilgisi ve
/// sarfiyat, CCP ölçümü, üretilen parti ve şahit numune listeleri.
/// </summary>
public class BmrData
{
    public string OrderNumber { get; set; } = "";
    public DateTime OrderDate { get; set; }
    public string StatusText { get; set; } = "";

    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? BomCode { get; set; }
    public string? ProductionGroupName { get; set; }
    public string? ProductionLineName { get; set; }
    public string? AssignedEmployeeName { get; set; }

    public decimal PlannedQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public string UnitName { get; set; } = "";
    public decimal YieldPercentage { get; set; }
    public decimal WastePercentage { get; set; }
    /// <summary>
    /// All four planned and actual dates are nullable, so any of them can be left empty.
    /// </summary>
    public DateTime? PlannedStartDate { get; set; }
    public DateTime? PlannedEndDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }

    public string? Notes { get; set; }
    /// <summary>
    /// PrintedAt is a string, so the print time arrives already formatted.
    /// </summary>
    public string PrintedAt { get; set; } = "";

    /// <summary>
    /// Each list starts empty, so a section with no rows needs no null check.
    /// </summary>
    public List<BmrConsumption> Consumptions { get; set; } = new();
    public List<BmrCcpMeasurement> CcpMeasurements { get; set; } = new();
    public List<BmrBatch> Batches { get; set; } = new();
    public List<BmrRetentionSample> RetentionSamples { get; set; } = new();
}

/// <summary>Lot bazlı hammadde / ambalaj sarfiyatı.</summary>
public class BmrConsumption
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? LotNumber { get; set; }
    public decimal Quantity { get; set; }
    public string UnitName { get; set; } = "";
    public DateTime? Date { get; set; }
}

/// <summary>Kritik kontrol noktası ölçümü.</summary>
public class BmrCcpMeasurement
{
    public string StepName { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Value { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Min and Max are nullable, so a measurement may have one bound or none. Within is a stored
    /// value and is not derived from them here.
    /// </summary>
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
    public bool Within { get; set; }
    public DateTime At { get; set; }
}

/// <summary>Üretilen mamul partisi (lot).</summary>
public class BmrBatch
{
    public string BatchNumber { get; set; } = "";
    public DateTime ManufacturingDate { get; set; }
    /// <summary>
    /// A produced batch may lack an expiry date, whereas a retention sample's ExpiryDate is
    /// required.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// QualityStatus is optional text, while Status is a string that is empty by default.
    /// </summary>
    public string? QualityStatus { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>Şahit numune kaydı.</summary>
public class BmrRetentionSample
{
    public string SampleNumber { get; set; } = "";
    public string LotNumber { get; set; } = "";
    public DateTime SampleDate { get; set; }
    public decimal Quantity { get; set; }
    public string? UnitCode { get; set; }
    public DateTime ExpiryDate { get; set; }
    public string Status { get; set; } = "";
}
