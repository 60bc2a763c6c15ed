using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>A location a received lot can be put away to.</summary>
public class PutawayLocationRow
{
    public int Id { get; set; }
    public string LocationCode { get; set; } = string.Empty;
    public string? LocationName { get; set; }
    public string? Zone { get; set; }
    public string? Temperature { get; set; }
    public bool IsBeklemeAlani { get; set; }

    public override string ToString() => LocationCode;
}

/// <summary>A received lot and the location chosen for it; only approved lots are placed.</summary>
public partial class ReceiptLocationLine : ObservableObject
{
    public int InventoryLotId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? LotNumber { get; set; }
    public decimal Quantity { get; set; }
    public string? UnitCode { get; set; }
    public string QualityStatus { get; set; } = string.Empty;
    public bool IsApproved { get; set; }
    public bool RequiresTemperatureControl { get; set; }

    [ObservableProperty]
    private PutawayLocationRow? _selectedLocation;
}
