/*
 * Declares a risk scale numbered 1 to 4 and shipment status values.
 */
namespace CYRIVIA.Application.Interfaces.Sales
{
public enum RiskLevel
{
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}

public enum ShipmentStatus
{
    Planned,
    Loading,
    InTransit,
    Delivering,
    Completed,
    Cancelled
}
}
