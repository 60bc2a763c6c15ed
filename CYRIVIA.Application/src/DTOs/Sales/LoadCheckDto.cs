/*
 * Carries the load-check step for a dispatch list and the automatic delivery-note creation that
 * can follow it. DispatchLoadCheckDto presents a list's items with planned, prepared and loaded
 * quantities, plus blockers and totals. ConfirmLoadCheckDto sends back per-item loaded quantities
 * along with vehicle and driver details. CreateDispatchDeliveryNotesDto requests notes for a list,
 * and DispatchDeliveryNoteResultDto reports counts and one brief entry per note; the same result
 * type appears as Kesim in DispatchCompleteResultDto.
 */
namespace CYRIVIA.Application.DTOs.Sales;

public class LoadCheckItemDto
{
    public int ItemId { get; set; }
    public int CustomerId { get; set; }
    public int SalesOrderId { get; set; }
    public int ProductId { get; set; }
    public decimal PlannedQuantity { get; set; }
    public decimal PreparedQuantity { get; set; }
    /// <summary>
    /// Nullable, so an item not yet counted stays distinct from one loaded as zero. The confirm
    /// request uses a non-nullable amount instead.
    /// </summary>
    public decimal? LoadedQuantity { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int ItemStatus { get; set; }
    public string ItemStatusText { get; set; } = "";
    public bool LoadChecked { get; set; }
    public string? LoadDiscrepancyNote { get; set; }
    public int? EstimatedCases { get; set; }
    public decimal? EstimatedWeightKg { get; set; }

    // Gösterim alanları.
    public string CustomerName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public List<string> Barkodlar { get; set; } = new();
    public string UnitCode { get; set; } = "";
    public bool AddressMissing { get; set; }
    public bool SayimaAcik { get; set; }
    public string? DeliveryNoteNumber { get; set; }
}

public class DispatchLoadCheckDto
{
    public int DispatchListId { get; set; }
    public string DispatchNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public int StatusValue { get; set; }
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public int? VehicleId { get; set; }
    public string? TrailerPlate { get; set; }
    public bool IsExternalVehicle { get; set; }
    public bool ManualVehicle { get; set; }
    public DateTime? LoadCheckedDate { get; set; }
    public string? LoadCheckedByUser { get; set; }
    public string? LoadCheckNote { get; set; }
    /// <summary>
    /// PreparedTotal, LoadedTotal and CheckedCount are stored values and are not computed from
    /// Items here.
    /// </summary>
    public decimal PreparedTotal { get; set; }
    public decimal LoadedTotal { get; set; }
    public int CheckedCount { get; set; }
    public List<LoadCheckItemDto> Items { get; set; } = new();
    public List<string> Blockers { get; set; } = new();
    /// <summary>
    /// A stored flag; this class does not tie it to Blockers.
    /// </summary>
    public bool CanAutoConfirm { get; set; }
}

public class ConfirmLoadCheckItemDto
{
    public int ItemId { get; set; }
    public decimal LoadedQuantity { get; set; }
    public string? DiscrepancyNote { get; set; }
}

public class ConfirmLoadCheckDto
{
    public int DispatchListId { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// All vehicle and driver fields in the request are optional.
    /// </summary>
    public int? VehicleId { get; set; }
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    public string? DriverPhone { get; set; }
    public List<ConfirmLoadCheckItemDto> Items { get; set; } = new();
}

// ==================== OTOMATIK E-IRSALIYE ====================
public class DispatchDeliveryNoteBriefDto
{
    public int Id { get; set; }
    public string DeliveryNoteNumber { get; set; } = "";
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public int LineCount { get; set; }
    public decimal TotalQuantity { get; set; }
    /// <summary>
    /// Confirmation is reported per note, so a note can exist with Confirmed false and an error
    /// text.
    /// </summary>
    public bool Confirmed { get; set; }
    public string? ConfirmError { get; set; }
}

public class CreateDispatchDeliveryNotesDto
{
    public int DispatchListId { get; set; }
    public bool AutoConfirm { get; set; }
}

public class DispatchDeliveryNoteResultDto
{
    /// <summary>
    /// These counts are stored separately and are not derived here from Notes.
    /// </summary>
    public int CreatedCount { get; set; }
    public int ConfirmedCount { get; set; }
    public int FailedCount { get; set; }
    public List<DispatchDeliveryNoteBriefDto> Notes { get; set; } = new();
    public List<string> SkippedNoAddress { get; set; } = new(); // Uyarı için
    public int DispatchStatusValue { get; set; }
    public string DispatchStatus { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
}
