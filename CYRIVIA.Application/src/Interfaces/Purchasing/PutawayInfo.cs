/*
 * Carries the putaway screen's data: the receipt header, its lots with their assigned and
 * suggested locations, and the locations that can be chosen.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.Interfaces.Purchasing;

/// <summary>Mal kabul sonrası rafa yerleştirme ekranının verisi.</summary>
public class PutawayInfo
{
    public int ReceiptId { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? SupplierName { get; set; }
    public int WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    /// <summary>
    /// Both lists start empty on a new instance.
    /// </summary>
    public List<PutawayLotInfo> Lots { get; set; } = new();
    public List<PutawayLocationInfo> AvailableLocations { get; set; } = new();
}

/// <summary>Kabulün bir lotu, atanmış ve önerilen rafıyla.</summary>
public class PutawayLotInfo
{
    public int LotId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string LotNumber { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public QualityStatus QualityStatus { get; set; }
    public bool RequiresTemperatureControl { get; set; }
    /// <summary>
    /// The assigned and suggested locations are independent nullable pairs of id and code, and null
    /// means that none is set.
    /// </summary>
    public int? AssignedLocationId { get; set; }
    public string? AssignedLocationCode { get; set; }
    public bool AtanmisBeklemeAlaniMi { get; set; }
    public int? SuggestedLocationId { get; set; }
    public string? SuggestedLocationCode { get; set; }

    /// <summary>Yalnız kalite onaylı lot rafa atanabilir.</summary>
    public bool IsApproved => QualityStatus == QualityStatus.Approved;
}

/// <summary>Depodaki seçilebilir bir raf veya bekleme alanı.</summary>
public class PutawayLocationInfo
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Zone { get; set; }
    public string? Temperature { get; set; }
    /// <summary>
    /// IsBeklemeAlani is a plain flag on the location. Zone and Temperature are nullable free-text
    /// strings.
    /// </summary>
    public bool IsBeklemeAlani { get; set; }
}
