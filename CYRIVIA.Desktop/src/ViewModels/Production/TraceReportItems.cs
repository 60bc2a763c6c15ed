/*
 * Three positional records hold flat rows of lot, shipment and retention-sample values, compared
 * by value with init-only properties.
 */
namespace CYRIVIA.Desktop.ViewModels.Production;

public record TraceLotItem(
    string? ProductCode,
    string? ProductName,
    string? LotNumber,
    decimal Quantity,
    string? UnitName,
    DateTime? Date
);

public record TraceShipmentItem(
    string? DeliveryNoteNumber,
    DateTime? DeliveryDate,
    string? CustomerName,
    string? ProductName,
    string? LotNumber,
    decimal Quantity
);

/// <summary>
/// Here LotNumber, SampleDate and ExpiryDate are non-nullable, unlike LotNumber and the dates in
/// the other two records.
/// </summary>
public record RetentionSampleItem(
    string? SampleNumber,
    string LotNumber,
    DateTime SampleDate,
    decimal Quantity,
    string? UnitCode,
    string? StorageLocation,
    string? StorageCondition,
    DateTime ExpiryDate,
    string? Status,
    string? TakenByName
);
