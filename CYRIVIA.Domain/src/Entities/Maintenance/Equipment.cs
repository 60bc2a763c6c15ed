/*
 * Defines an equipment card for maintenance, with identity, purchase and warranty data, placement
 * by location, department and work center code, status, and running-hour figures.
 */
namespace CYRIVIA.Domain.Entities.Maintenance;

/// <summary>Bakımı izlenen makine / ekipman kartı.</summary>
public class Equipment : BaseEntity
{
    public string EquipmentCode { get; set; } = string.Empty;
    public string EquipmentName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public EquipmentCategory? Category { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? WarrantyEndDate { get; set; }
    public string? Location { get; set; }
    public int? DepartmentId { get; set; }
    /// <summary>
    /// The HR prefix reaches Department in the HR namespace.
    /// </summary>
    public HR.Department? Department { get; set; }
    /// <summary>
    /// A text code, not a foreign key, so no navigation follows from it.
    /// </summary>
    public string? WorkCenterCode { get; set; }
    public EquipmentStatus Status { get; set; }
    /// <summary>
    /// OperatingHours and MaintenanceIntervalHours are both optional. This class does not compare
    /// them to decide whether maintenance is due.
    /// </summary>
    public decimal? OperatingHours { get; set; }
    public int? MaintenanceIntervalHours { get; set; }
    public string? Notes { get; set; }
}
