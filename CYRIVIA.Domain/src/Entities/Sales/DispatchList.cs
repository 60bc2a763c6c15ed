/*
 * Holds a dispatch run and its order lines as Entity Framework entities. A DispatchList carries
 * the warehouse, vehicle and driver data, the preparation and load-check stamps, the measured load
 * and a stored route, and owns its DispatchListItem rows through Items. Each item points back
 * through DispatchListId and records one sales order line with its stop order, lot, prepared and
 * loaded quantities, capacity estimates and delivery note link. Neither class enforces anything:
 * statuses, stamps and totals are plain settable values.
 */
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Sevk listesi (sefer): bir araç/şoförle bir depodan çıkan sipariş satırları. Hazırlanır,
/// yükleme kontrolünden geçer, irsaliyeye dönüşür ve sevk edilir. Rota (mesafe/süre/çizgi)
/// listede saklanır.
/// </summary>
public class DispatchList : AuditableEntity
{
    /// <summary>
    /// Defaults to an empty string rather than null; nothing here assigns a number or checks that
    /// it is unique.
    /// </summary>
    public string DispatchNumber { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Today is read when the object is built, so an unset list holds the local date, at
    /// midnight, of its creation.
    /// </summary>
    public DateTime DispatchDate { get; set; } = DateTime.Today;
    /// <summary>
    /// A new list starts as Draft with the purpose MusteriSevki; both are plain enums, and this
    /// class has no transition rules.
    /// </summary>
    public DispatchListStatus Status { get; set; } = DispatchListStatus.Draft;
    public DispatchPurpose DispatchPurpose { get; set; } = DispatchPurpose.MusteriSevki;
    /// <summary>
    /// WarehouseId is a required int, while DeliveryZoneId may be null; each has a matching
    /// navigation below.
    /// </summary>
    public int WarehouseId { get; set; }
    public int? DeliveryZoneId { get; set; }
    public string? Notes { get; set; }
    public string? QRCode { get; set; }

    // Araç / şoför
    public int? VehicleId { get; set; }
    /// <summary>
    /// Plate, trailer, capacity and driver contact values are their own columns beside VehicleId
    /// and DriverId, and nothing in this class keeps them in step with the linked Vehicle or Driver
    /// rows.
    /// </summary>
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    /// <summary>
    /// These three capacities line up with Kg, M3 and Pallets of
    /// DispatchCapacityCalculator.VehicleCapacity, where a null or zero value yields no fill
    /// percentage.
    /// </summary>
    public decimal? VehicleCapacityKg { get; set; }
    public decimal? VehicleCapacityM3 { get; set; }
    public int? VehicleCapacityPallets { get; set; }
    public int? DriverId { get; set; }
    public string? DriverName { get; set; }
    public string? DriverPhone { get; set; }
    public string? DriverTcNo { get; set; }

    // Planlama
    public string? PlanGroupKey { get; set; }
    /// <summary>
    /// PlanSequence is a non-nullable int, so a list that has no plan holds 0 rather than null.
    /// </summary>
    public int PlanSequence { get; set; }
    public string? ScenarioCode { get; set; }

    // Hazırlık / yükleme kontrolü
    public DateTime? PreparationStartDate { get; set; }
    public DateTime? PreparationEndDate { get; set; }
    public string? PreparedByUser { get; set; }
    /// <summary>
    /// Load-check stamps are kept here at list level, and each item also carries its own.
    /// </summary>
    public DateTime? LoadCheckedDate { get; set; }
    public string? LoadCheckedByUser { get; set; }
    public string? LoadCheckNote { get; set; }
    /// <summary>
    /// The Actual totals are decimals that default to 0, so an unchecked list reads as an empty
    /// load rather than as unknown.
    /// </summary>
    public decimal ActualCases { get; set; }
    public decimal ActualPallets { get; set; }
    public decimal ActualWeightKg { get; set; }
    public decimal ActualVolumeM3 { get; set; }

    // Rota
    public bool ReturnToDepot { get; set; } = true;
    /// <summary>
    /// Route values are all nullable and stay null until a route is stored, while ReturnToDepot
    /// above defaults to true.
    /// </summary>
    public double? RouteDistanceKm { get; set; }
    public double? RouteDurationMinutes { get; set; }
    public string? RouteEncodedPolyline { get; set; }
    public string? RouteSource { get; set; }
    public int? RouteStopCount { get; set; }
    public DateTime? RouteComputedAt { get; set; }

    /// <summary>
    /// Qualified as MDM.Warehouse because, inside this namespace, the bare name Warehouse binds
    /// first to the CYRIVIA.Domain.Entities.Warehouse namespace.
    /// </summary>
    public virtual MDM.Warehouse? Warehouse { get; set; }
    public virtual DeliveryZone? DeliveryZone { get; set; }
    public virtual Vehicle? Vehicle { get; set; }
    public virtual Driver? Driver { get; set; }
    /// <summary>
    /// Starts as an empty list, so items can be added to a new list without a null check.
    /// </summary>
    public virtual ICollection<DispatchListItem> Items { get; set; } = new List<DispatchListItem>();
}

/// <summary>Sevk listesindeki bir sipariş satırı (lot ve hazırlanan miktarıyla).</summary>
public class DispatchListItem : BaseEntity
{
    /// <summary>
    /// The order, order line, customer, product and unit ids are stored on the item itself, and
    /// CustomerRouteOrder gives the customer's position among the stops.
    /// </summary>
    public int DispatchListId { get; set; }
    public int SalesOrderId { get; set; }
    public int SalesOrderDetailId { get; set; }
    public int CustomerId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? DeliveryZoneId { get; set; }
    public int CustomerRouteOrder { get; set; }
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// OrderedQuantity, LineOrderedQuantity and PreparedQuantity are kept apart, and IsPartialLine
    /// is a separate flag that nothing here derives from them.
    /// </summary>
    public decimal OrderedQuantity { get; set; }
    public decimal LineOrderedQuantity { get; set; }
    public decimal PreparedQuantity { get; set; }
    public decimal? PackQuantitySnapshot { get; set; }
    public bool IsPartialLine { get; set; }
    /// <summary>
    /// These flags match those of DispatchCapacityCalculator.LineResult and default to false.
    /// </summary>
    public bool PalletUnknown { get; set; }
    public bool WeightUnknown { get; set; }
    public bool VolumeUnknown { get; set; }
    /// <summary>
    /// Items start as Pending, whatever the list's own Status is.
    /// </summary>
    public DispatchItemStatus ItemStatus { get; set; } = DispatchItemStatus.Pending;
    public int? InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? WarehouseLocationId { get; set; }
    public DateTime? PreparedDate { get; set; }
    public string? PreparedByUser { get; set; }
    // Yükleme son kontrolü (araca yüklenen sayım) ve kalemin tahmini kapasite payı
    public decimal? LoadedQuantity { get; set; }
    /// <summary>
    /// LoadedQuantity above is nullable, so null means not yet counted and 0 means counted with
    /// nothing loaded.
    /// </summary>
    public string? LoadDiscrepancyNote { get; set; }
    public DateTime? LoadCheckedDate { get; set; }
    public string? LoadCheckedByUser { get; set; }
    /// <summary>
    /// EstimatedCases is an int, like LineResult.Cases, while EstimatedWeightKg is a nullable
    /// decimal.
    /// </summary>
    public int? EstimatedCases { get; set; }
    public decimal? EstimatedWeightKg { get; set; }
    /// <summary>
    /// Both delivery note ids stay null until the item is linked to a delivery note line.
    /// </summary>
    public int? DeliveryNoteId { get; set; }
    public int? DeliveryNoteDetailId { get; set; }
    /// <summary>
    /// SplitFromItemId and MovedFromDispatchListId are plain ids with no navigation, and MovedDate
    /// goes with the latter.
    /// </summary>
    public int? SplitFromItemId { get; set; }
    public int? MovedFromDispatchListId { get; set; }
    public DateTime? MovedDate { get; set; }

    public virtual DispatchList? DispatchList { get; set; }
    public virtual SalesOrder? SalesOrder { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Unit? Unit { get; set; }
    public virtual CYRIVIA.Domain.Entities.Warehouse.InventoryLot? InventoryLot { get; set; }
    public virtual WarehouseLocation? WarehouseLocation { get; set; }
}
