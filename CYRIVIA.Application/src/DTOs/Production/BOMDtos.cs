/*
 * Recipe shapes: a full read view with component and production-step lists, create and update
 * requests that carry only ids, and a paged list filter. On reads, codes and names sit beside each
 * id for display. The request types carry no audit fields, no codes or names, and no production
 * parameters.
 */
namespace CYRIVIA.Application.DTOs.Production;

/// <summary>
/// Reçete (ürün ağacı): parti boyu, geçerlilik aralığı, bileşenler ve üretim adımı parametreleri.
/// </summary>
public class BOMDto
{
    public int Id { get; set; }
    public string BOMCode { get; set; } = string.Empty;
    public string BOMVersion { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// BatchSize is paired with BatchSizeUnitId; the unit code and name are display copies.
    /// </summary>
    public decimal BatchSize { get; set; }
    public int BatchSizeUnitId { get; set; }
    public string BatchSizeUnitCode { get; set; } = string.Empty;
    public string BatchSizeUnitName { get; set; } = string.Empty;
    public decimal ExpectedYield { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public DateTime CreatedDate { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// Both lists start empty, so a recipe with no components or steps reads as empty lists rather
    /// than null.
    /// </summary>
    public List<BOMDetailDto> Details { get; set; } = new();
    public List<BOMProductionParameterDto> ProductionParameters { get; set; } = new();
}

/// <summary>Reçete bileşeni; birim maliyet bileşen ürünün standart maliyetidir.</summary>
public class BOMDetailDto
{
    public int Id { get; set; }
    public int BOMId { get; set; }
    public int ItemSequence { get; set; }
    public int ComponentProductId { get; set; }
    public string ComponentProductCode { get; set; } = string.Empty;
    public string ComponentProductName { get; set; } = string.Empty;
    public string? ComponentProductType { get; set; }
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal ScrapPercentage { get; set; }
    /// <summary>
    /// Nullable, so a component can arrive with no cost.
    /// </summary>
    public decimal? UnitCost { get; set; }
}

/// <summary>Reçetenin bir üretim adımının hedef parametreleri.</summary>
public class BOMProductionParameterDto
{
    public int Id { get; set; }
    public int BOMId { get; set; }
    public int StepOrder { get; set; }
    public string StepType { get; set; } = string.Empty;
    public string? StepName { get; set; }
    public string? Description { get; set; }
    public decimal? Temperature { get; set; }
    public string? TemperatureUnit { get; set; }
    public decimal? Duration { get; set; }
    public string? DurationUnit { get; set; }
    public decimal? Speed { get; set; }
    public string? SpeedUnit { get; set; }
    public decimal? Pressure { get; set; }
    public string? PressureUnit { get; set; }
    public string? Notes { get; set; }
    public bool IsMandatory { get; set; }
}

/// <summary>Yeni reçete.</summary>
public class CreateBOMDto
{
    /// <summary>
    /// There is no ProductionParameters list here, so steps cannot be supplied through this
    /// request.
    /// </summary>
    public string BOMCode { get; set; } = string.Empty;
    public string BOMVersion { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public decimal BatchSize { get; set; }
    public int BatchSizeUnitId { get; set; }
    public decimal ExpectedYield { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public List<CreateBOMDetailDto> Details { get; set; } = new();
}

/// <summary>
/// Reçete güncellemesi; ürün ve reçete kodu değişmez, bileşenler verilen listeyle yenilenir.
/// </summary>
public class UpdateBOMDto
{
    /// <summary>
    /// With no ProductId or BOMCode field, an update cannot move a recipe to another product or
    /// code.
    /// </summary>
    public string BOMVersion { get; set; } = string.Empty;
    public decimal BatchSize { get; set; }
    public int BatchSizeUnitId { get; set; }
    public decimal ExpectedYield { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public List<CreateBOMDetailDto> Details { get; set; } = new();
}

/// <summary>Reçete bileşeni ekleme/güncelleme.</summary>
public class CreateBOMDetailDto
{
    /// <summary>
    /// Only ids and numbers are sent; component codes, names and unit texts appear only in
    /// BOMDetailDto.
    /// </summary>
    public int ItemSequence { get; set; }
    public int ComponentProductId { get; set; }
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public decimal ScrapPercentage { get; set; }
}

/// <summary>
/// Reçete listesi filtresi. IsActive, ValidAt anına (verilmezse şimdiye) göre değerlendirilir.
/// </summary>
public class BOMFilterDto
{
    /// <summary>
    /// Every criterion is nullable and may be left unset.
    /// </summary>
    public int? ProductId { get; set; }
    public string? BOMCode { get; set; }
    public bool? IsActive { get; set; }
    public DateTime? ValidAt { get; set; }
    /// <summary>
    /// Paging defaults to the first page of 20 rows.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
