/*
 * Defines the data shapes for shipping: shipment input, summary and detail views with their
 * deliveries, and route optimization results with stops. It also covers vehicles, drivers,
 * delivery completion and delivery returns.
 */
namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>Sevkiyat kaydı (oluşturma/güncelleme).</summary>
public class ShipmentDto
{
    /// <summary>
    /// Carries only id, date, vehicle and driver. VehicleId and DriverId are nullable, so a
    /// shipment can be saved before either is assigned.
    /// </summary>
    public int Id { get; set; }
    public DateTime PlannedDate { get; set; }
    public int? VehicleId { get; set; }
    public int? DriverId { get; set; }
    public string? Notes { get; set; }
}

public class ShipmentSummaryDto
{
    public int Id { get; set; }
    public string ShipmentNumber { get; set; } = string.Empty;
    public DateTime PlannedDate { get; set; }
    public ShipmentStatus Status { get; set; }
    /// <summary>
    /// DeliveryCount and CompletedDeliveryCount are stored counts, and nothing here keeps them in
    /// step with a delivery list.
    /// </summary>
    public int DeliveryCount { get; set; }
    public int CompletedDeliveryCount { get; set; }
    public decimal TotalValue { get; set; }
}

public class ShipmentDeliveryDto
{
    public int DeliveryNoteId { get; set; }
    public string DeliveryNoteNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public int Sequence { get; set; }
}

public class ShipmentDetailDto
{
    public int Id { get; set; }
    public string ShipmentNumber { get; set; } = string.Empty;
    public DateTime PlannedDate { get; set; }
    public ShipmentStatus Status { get; set; }
    public List<ShipmentDeliveryDto> Deliveries { get; set; } = new();
}

public class RouteStop
{
    public int Sequence { get; set; }
    public int DeliveryNoteId { get; set; }
    public string? Address { get; set; }
}

public class RouteOptimizationResult
{
    /// <summary>
    /// OptimizedSequence holds ints, while Stops holds RouteStop records that each carry their own
    /// Sequence. The two are separate lists.
    /// </summary>
    public List<int> OptimizedSequence { get; set; } = new();
    public decimal EstimatedDistance { get; set; }
    /// <summary>
    /// EstimatedDistance is a decimal with no unit given here, and EstimatedDuration is a TimeSpan.
    /// </summary>
    public TimeSpan EstimatedDuration { get; set; }
    public List<RouteStop> Stops { get; set; } = new();
}

public class VehicleDto
{
    public int Id { get; set; }
    public string PlateNumber { get; set; } = string.Empty;
    public string VehicleType { get; set; } = string.Empty;
    public decimal Capacity { get; set; }
    public bool IsRefrigerated { get; set; }
    public bool IsAvailable { get; set; }
}

public class DriverDto
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
}

public class CompleteDeliveryDto
{
    public int DeliveryNoteId { get; set; }
    public DateTime DeliveryTime { get; set; }
    /// <summary>
    /// ReceivedBy is nullable, so a delivery can be completed without a recipient name.
    /// </summary>
    public string? ReceivedBy { get; set; }
}

public class DeliveryReturnDto
{
    public int DeliveryNoteId { get; set; }
    public string? Reason { get; set; }
}
