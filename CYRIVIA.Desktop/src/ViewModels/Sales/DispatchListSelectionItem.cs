/*
 * Plain summary of one dispatch list for selection, with counts and vehicle and driver details.
 */
namespace CYRIVIA.Desktop.ViewModels.Sales;

public class DispatchListSelectionItem
{
    public int Id { get; set; }
    public string DispatchNumber { get; set; } = "";
    public DateTime DispatchDate { get; set; }
    public int WarehouseId { get; set; }
    public int CustomerCount { get; set; }
    public int ItemCount { get; set; }
    public string VehiclePlate { get; set; } = "";
    public string DriverName { get; set; } = "";
    /// <summary>
    /// Nullable ids sit beside the plate and name strings, which default to empty.
    /// </summary>
    public int? VehicleId { get; set; }
    public int? DriverId { get; set; }
    public string? DriverTcNo { get; set; }
    public string? DriverPhone { get; set; }
}
