/*
 * Holds the result of comparing a dispatch list's required items with what was loaded onto a
 * vehicle: item rows, extra items, and summary counts. It carries data only and computes nothing
 * itself.
 */
namespace CYRIVIA.Application.DTOs.Sales;

public class DispatchLoadCheckDto
{
    public int DispatchListId { get; set; }
    public int? LoadId { get; set; }
    public int? VehicleId { get; set; }
    public DispatchLoadVehicleDto? Vehicle { get; set; }
    public List<DispatchLoadItemDto> Items { get; set; } = new();
    public bool IsLoadMatched { get; set; }
    public int TotalRequired { get; set; }
    public int TotalLoaded { get; set; }
    public int TotalMissing { get; set; }
    public List<DispatchLoadExtraItemDto> Extras { get; set; } = new();
    public int TotalExtra { get; set; }
    public int TargetActualCompanyNumber { get; set; }
}
