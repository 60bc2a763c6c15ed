/*
 * Inventory lot record passed between layers: lot, product, warehouse and location, quantities,
 * unit cost, dates and quality state, with names and codes copied next to their ids.
 */
namespace CYRIVIA.Application.DTOs;

/// <summary>
/// Stok lotu (parti) bilgisi: depo, lokasyon, miktarlar, tarihler ve kalite durumu.
/// </summary>
public class InventoryLotDto
{
    public int Id { get; set; }
    public string? LotNumber { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public int WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public string? LocationCode { get; set; }
    public decimal Quantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
    public decimal? UnitCost { get; set; }
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Nothing here derives this from ExpiryDate, and AvailableQuantity is not computed from
    /// Quantity and ReservedQuantity; each keeps whatever value the filler wrote.
    /// </summary>
    public int? RemainingShelfLifeDays { get; set; }
    public string? QualityStatus { get; set; }
    public string? Status { get; set; }
    public string? SourceOrderNumber { get; set; }
    public DateTime CreatedDate { get; set; }
}
