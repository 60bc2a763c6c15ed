/*
 * Describes the dispatch pool and the dispatch lists built from it. A DispatchPoolDto bundles
 * order entries with per-zone summaries, overall totals and warnings; each order entry holds its
 * plannable lines. DispatchPoolFilterDto narrows which orders go into the pool. Create, update,
 * split and merge requests change dispatch lists, while the summary, result and route types report
 * back on them. DispatchRouteSource packs a route's source label and the number of stops that
 * route left out into one string, and reads that string back.
 */
namespace CYRIVIA.Application.DTOs.Sales;

public class DispatchPoolFilterDto
{
    public int? WarehouseId { get; set; }
    public string? SearchText { get; set; }          // Müşteri adı / Sipariş no (fuzzy)
    public string? ZoneKey { get; set; }             // "Z:12" veya "DYN:34"
    public int? CityId { get; set; }
    public string? District { get; set; }
    public int? CustomerId { get; set; }
    public int? ProductId { get; set; }
    public DateTime? DeliveryDateFrom { get; set; }
    public DateTime? DeliveryDateTo { get; set; }
    public bool OnlyPartiallyShipped { get; set; }
    public bool OnlyMissingAddress { get; set; }
    /// <summary>
    /// Defaults to true, unlike the other boolean filters here, which default to false.
    /// </summary>
    public bool HideFullyPlanned { get; set; } = true;
    public int? ExcludeDispatchListId { get; set; }      // Yüklerken planın kendi rezervini sayma
}

public class DispatchPoolLineDto
{
    public int SalesOrderDetailId { get; set; }
    public int SalesOrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = "";
    public decimal OrderedQuantity { get; set; }
    public decimal ShippedQuantity { get; set; }   // Finalize edilmiş irsaliyeler
    public decimal PlannedQuantity { get; set; }   // Aktif plan satırları (rezerv)
    /// <summary>
    /// Stored as given; nothing in this class recomputes it from the three quantities above.
    /// </summary>
    public decimal PlannableQuantity { get; set; } // Ordered - Shipped - Planned (>0)
    /// <summary>
    /// True for any shipped amount above zero, so a fully shipped line also reports true. Both
    /// flags are evaluated on every read.
    /// </summary>
    public bool IsPartiallyShipped => ShippedQuantity > 0;
    public bool IsPartiallyPlanned => PlannedQuantity > 0;

    /// <summary>
    /// Nullable, unlike PlannableCases, which reads 0 when it is not set.
    /// </summary>
    public int? UnitsPerCase { get; set; }
    public int PlannableCases { get; set; }
    public decimal WeightKg { get; set; }
    public decimal VolumeM3 { get; set; }
    public decimal Pallets { get; set; }

    public bool WeightUnknown { get; set; }        // Ağırlık verisi yok
    public bool VolumeUnknown { get; set; }        // Hacim verisi yok
    public bool PalletUnknown { get; set; }        // Palet kapasitesi yok
}

public class DispatchPoolOrderDto
{
    public int OrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public DateTime OrderDate { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }

    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public int? CustomerBranchId { get; set; }
    public string BranchName { get; set; } = "";
    public int? ShippingAddressId { get; set; }
    public int? CityId { get; set; }
    public string ShippingCity { get; set; } = "";
    public string ShippingDistrict { get; set; } = "";

    // Bölge: tanımlı teslimat bölgesi, yoksa adresten türetilen bölge.
    public int? DeliveryZoneId { get; set; }
    public string ZoneKey { get; set; } = "";          // Z:{id} veya DYN:{cityId}-{key}
    public string ZoneName { get; set; } = "";
    public bool ZoneIsDerived { get; set; }

    public decimal TotalAmount { get; set; }
    public int LineCount { get; set; }
    public bool IsAddressComplete { get; set; }        // City + District + AddressLine dolu
    public string? MissingAddressFields { get; set; }  // "il,ilçe,adres" gibi eksik alan adları

    // Agregat özet
    public int Cases { get; set; }                     // Σ CD×UnitsPerCase
    public decimal WeightKg { get; set; }
    public decimal VolumeM3 { get; set; }
    public decimal Pallets { get; set; }
    public bool HasUnknownWeight { get; set; }
    public bool HasUnknownVolume { get; set; }
    public bool HasUnknownPallet { get; set; }
    /// <summary>
    /// Evaluated over Lines on every read, so an order with no lines gives false.
    /// </summary>
    public bool HasPartialShipment => Lines.Any(l => l.IsPartiallyShipped);
    public bool HasPartialPlan => Lines.Any(l => l.IsPartiallyPlanned);

    /// <summary>
    /// Starts as an empty list, so HasPartialShipment and HasPartialPlan can be read safely on a
    /// new instance.
    /// </summary>
    public List<DispatchPoolLineDto> Lines { get; set; } = new();
}

public class DispatchPoolZoneSummaryDto
{
    public string ZoneKey { get; set; } = "";
    public string ZoneName { get; set; } = "";
    /// <summary>
    /// Any key not starting with 'Z:' counts as derived, including an empty key, and the comparison
    /// is case-sensitive. For example, 'Z:12' gives false and 'DYN:34' gives true.
    /// </summary>
    public bool IsDerived => !ZoneKey.StartsWith("Z:", StringComparison.Ordinal);
    public int OrderCount { get; set; }
    public int LineCount { get; set; }
    public int Cases { get; set; }
    public decimal WeightKg { get; set; }
    public decimal Pallets { get; set; }
    public decimal TotalAmount { get; set; }
}

public class DispatchPoolTotalsDto
{
    public int OrderCount { get; set; }
    public int LineCount { get; set; }
    public int Cases { get; set; }
    public decimal WeightKg { get; set; }
    public decimal VolumeM3 { get; set; }
    public decimal Pallets { get; set; }
    public int UnknownWeightLines { get; set; }
    public int UnknownVolumeLines { get; set; }
    public int UnknownPalletLines { get; set; }
    public int MissingAddressOrders { get; set; }
}

public class DispatchPoolDto
{
    public List<DispatchPoolOrderDto> Orders { get; set; } = new();
    public List<DispatchPoolZoneSummaryDto> Zones { get; set; } = new();
    public DispatchPoolTotalsDto Totals { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

// ==================== YÜKLEME LİSTESİ ====================
public class CreateDispatchLineDto
{
    public int SalesOrderDetailId { get; set; }
    public decimal Quantity { get; set; }
}

public class CreateDispatchListDto
{
    public int WarehouseId { get; set; }
    public DateTime? DispatchDate { get; set; }
    public int? VehicleId { get; set; }
    public int? DriverId { get; set; }
    public string? VehiclePlate { get; set; }       // Serbest giriş
    public string? TrailerPlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    public string? DriverPhone { get; set; }
    public int? DeliveryZoneId { get; set; }
    public int RouteOrder { get; set; }             // Rota sırası (1..n, aynı gruptaki listeler)
    public string? PlanGroupKey { get; set; }       // Plan grup anahtarı
    /// <summary>
    /// Reads 1 when not set, while RouteOrder has no default and reads 0.
    /// </summary>
    public int PlanSequence { get; set; } = 1;      // A/B/C sefer sırası
    public string? ScenarioCode { get; set; }       // Senaryo: A/B/C/BEKLET
    public DateTime? TargetDeliveryDate { get; set; } // Teslimat hedefi
    public DateTime? PlannedLoadingDate { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Each entry pairs a sales order detail id with a quantity, and UpdateDispatchListDto reuses
    /// the same line type.
    /// </summary>
    public List<CreateDispatchLineDto> Lines { get; set; } = new();
}

public class CreateDispatchBatchDto
{
    public string? PlanGroupKey { get; set; }
    /// <summary>
    /// Several lists travel under one optional PlanGroupKey, and each list also carries its own key
    /// field.
    /// </summary>
    public List<CreateDispatchListDto> Lists { get; set; } = new();
}

public class UpdateDispatchListDto
{
    public int DispatchListId { get; set; }
    /// <summary>
    /// Non-nullable here, unlike in the create request, so an update always carries a VehicleId,
    /// which is 0 when not filled.
    /// </summary>
    public int VehicleId { get; set; }
    public int? DriverId { get; set; }
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    public string? DriverPhone { get; set; }
    public DateTime? DispatchDate { get; set; }
    public int WarehouseId { get; set; }
    public List<CreateDispatchLineDto> Lines { get; set; } = new();
}

public class DispatchStockDecisionDto
{
    public int DispatchListId { get; set; }
    public string Decision { get; set; } = ""; // BEKLET | SIPARISI_GUNCELLE
    public string? Note { get; set; }
}

public class DispatchCompleteResultDto
{
    public int YeniDurum { get; set; }        // 4=Tamamlandı, 3=Kısmi
    public int EksikKalem { get; set; }
    public bool Idempotent { get; set; }
    // Teslim sonucu girildiğinde otomatik oluşturulan irsaliyeler; oluşturulmadıysa null.
    public DispatchDeliveryNoteResultDto? Kesim { get; set; }
    public string? KesimUyarisi { get; set; }
}

public class DispatchListSummaryDto
{
    public int Id { get; set; }                  // DispatchList.Id
    public string DispatchNumber { get; set; } = "";
    public DateTime DispatchDate { get; set; }
    public int WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
    public string Status { get; set; } = "";
    public int StatusValue { get; set; }           // 1=Taslak, 2=Yüklemede, 3=Kısmi, 4=Tamamlandı
    public int? VehicleId { get; set; }
    public string? VehiclePlate { get; set; }     // DispatchList.VehiclePlate
    public string? DriverName { get; set; }       // DispatchList.DriverName
    public int ItemCount { get; set; }
    public int OrderCount { get; set; }
    public string? PlanGroupKey { get; set; }
    public int PlanSequence { get; set; }        // 1/2/3
    public string? ScenarioCode { get; set; }    // A/B/C/BEKLET
    /// <summary>
    /// The planned totals, vehicle capacities and route figures are nullable, so missing data stays
    /// distinct from zero.
    /// </summary>
    public int? PlannedCases { get; set; }       // Kaydedilmiş plan kapasite özeti
    public decimal? PlannedWeightKg { get; set; }
    public decimal? PlannedVolumeM3 { get; set; }
    public decimal? PlannedPallets { get; set; }
    public decimal? VehicleCapacityM3 { get; set; }
    public int? VehicleCapacityPallets { get; set; }
    public decimal? VehicleCapacityKg { get; set; }
    public decimal? RouteDistanceKm { get; set; }
    public int? RouteDurationMinutes { get; set; }
    public bool HasUnknownWeight { get; set; }    // Ağırlık verisi eksik satır var mı
    public bool HasUnknownVolume { get; set; }    // Hacim verisi eksik
    public bool HasUnknownPallet { get; set; }    // Palet verisi eksik
}

public class DispatchCreateResultDto
{
    public string? PlanGroupKey { get; set; }
    public List<DispatchListSummaryDto> Created { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public class SplitLineDto
{
    public int SourceItemId { get; set; }        // DispatchListItem.Id (kaynak liste)
    public decimal Quantity { get; set; }
}

public class SplitDispatchListDto
{
    public int SourceDispatchListId { get; set; }
    public int? TargetDispatchListId { get; set; }
    public CreateDispatchListDto? NewListHeader { get; set; }
    public List<SplitLineDto> Lines { get; set; } = new();
}

public class MergeDispatchListsDto
{
    public int TargetDispatchListId { get; set; }
    public List<int> SourceDispatchListIds { get; set; } = new();
}

public class DispatchSplitResultDto
{
    /// <summary>
    /// Null-forgiven, so both properties read null on a new instance until the producer assigns
    /// them.
    /// </summary>
    public DispatchListSummaryDto Source { get; set; } = null!;
    public DispatchListSummaryDto Target { get; set; } = null!;
    public int MovedLineCount { get; set; }
    public decimal MovedQuantity { get; set; }
    public List<string> Warnings { get; set; } = new();
}

public class DispatchRouteDto
{
    public decimal? DistanceKm { get; set; }
    public int? DurationMinutes { get; set; }
    public string? EncodedPolyline { get; set; }
    public string? Source { get; set; }           // GoogleRoutes | Haversine
    /// <summary>
    /// StopCount and MissingCoordinateStopCount are nullable, so an unset count is distinct from
    /// zero.
    /// </summary>
    public int? StopCount { get; set; }
    public int? MissingCoordinateStopCount { get; set; }
    /// <summary>Durak anahtarına göre rota sırası (origin 0, duraklar 1..n); boş kalabilir.</summary>
    public Dictionary<int, int> StopOrderByStopKey { get; set; } = new();
    public bool ReturnToDepot { get; set; } = true; // true: depot->duraklar->depot
}

/// <summary>
/// Rota kaynak etiketi. "GoogleRoutes-EKSIK:3" = rota 3 durağı dışarıda bıraktı,
/// rakamlar tüm durakları kapsamaz.
/// </summary>
public static class DispatchRouteSource
{
    /// <summary>
    /// These are the base labels, and the suffix constant below joins a base label to a
    /// missing-stop count.
    /// </summary>
    public const string GoogleRoutes = "GoogleRoutes";
    public const string Haversine = "Haversine";
    public const string EksikEki = "-EKSIK:";

    /// <summary>
    /// Removes any existing suffix through Coz before adding a new one, so marks never stack.
    /// 'GoogleRoutes-EKSIK:2' with 3 gives 'GoogleRoutes-EKSIK:3', and with 0 or a negative count
    /// gives 'GoogleRoutes'. Null or whitespace input is returned unchanged.
    /// </summary>
    public static string Isaretle(string taban, int eksikDurak)
    {
        if (string.IsNullOrWhiteSpace(taban)) return taban;
        var (t, _) = Coz(taban);
        return eksikDurak > 0 ? $"{t}{EksikEki}{eksikDurak}" : t;
    }

    /// <summary>→ (Taban, Eksik). Boş kaynakta ("", 0).</summary>
    public static (string Taban, int Eksik) Coz(string? kaynak)
    {
        if (string.IsNullOrWhiteSpace(kaynak)) return (string.Empty, 0);
        // Finds the first occurrence of the suffix with an ordinal search. Everything before it is
        // the base label, and everything after it is parsed as the count.
        var i = kaynak.IndexOf(EksikEki, StringComparison.Ordinal);
        if (i < 0) return (kaynak, 0);
        return (kaynak.Substring(0, i),
            int.TryParse(kaynak.Substring(i + EksikEki.Length), out var n) ? n : 0);
    }

    /// <summary>Eksik durak yoksa rakamlar tüm durakları kapsar.</summary>
    public static bool RakamTam(string? kaynak) => Coz(kaynak).Eksik == 0;
}
