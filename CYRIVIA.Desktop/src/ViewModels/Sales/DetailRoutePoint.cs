/*
 * Holds one route stop's item counts, coordinates and shipping address, and derives status text, a
 * preparation percentage and coordinate and address flags from them. RouteOrder, Latitude and
 * Longitude raise change notifications, and the coordinate setters also notify HasCoordinates and
 * KoordinatYok; the other setters raise none, so bound text built from counts or address is not
 * refreshed when they change.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>Bir rotadaki tek durağın özeti.</summary>
public partial class DetailRoutePoint : ObservableObject
{
    public int StopKey { get; set; }
    public int? AddressId { get; set; }

    [ObservableProperty]
    private int _routeOrder;

    public int ItemCount { get; set; }
    public int PreparedCount { get; set; }

    // Miktar ile kalem sayısı farklı şeyler olduğu için kalem sayısını açıkça yazıyoruz.
    public string StatusSummary => ItemCount > 0 && PreparedCount == ItemCount
        ? $"Hazır · {PreparedCount}/{ItemCount} kalem"
        : $"{PreparedCount}/{ItemCount} kalem hazır";

    public string StatusTooltip =>
        $"Bu duraktaki {ItemCount} kalemin {PreparedCount} tanesi hazırlandı (miktar değil, KALEM sayısı).";

    /// <summary>
    /// Zero items gives 0 instead of dividing by zero; for example, 3 prepared of 4 gives 75.
    /// </summary>
    public double PreparationPercent => ItemCount > 0 ? (double)PreparedCount / ItemCount * 100 : 0;

    public bool IsFullyPrepared => ItemCount > 0 && PreparedCount == ItemCount;

    /// <summary>Nullable olarak kalır — 0 geçerli bir enlem/boylam sayılmaz,
    /// sadece elimizde koordinat olmadığının işaretidir.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCoordinates))]
    [NotifyPropertyChangedFor(nameof(KoordinatYok))]
    private decimal? _latitude;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCoordinates))]
    [NotifyPropertyChangedFor(nameof(KoordinatYok))]
    private decimal? _longitude;

    /// <summary>
    /// A zero on either axis counts as missing, so a stop at (0, 5) has no coordinates.
    /// </summary>
    public bool HasCoordinates => Latitude is not null && Longitude is not null
                                  && Latitude != 0 && Longitude != 0;
    public bool KoordinatYok => !HasCoordinates;

    public string CustomerName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string Address { get; set; } = "";
    public string CityName { get; set; } = "";

    public bool HasBranch => !string.IsNullOrWhiteSpace(BranchName);

    public bool AdresEksik => string.IsNullOrWhiteSpace(Address) && string.IsNullOrWhiteSpace(CityName);

    /// <summary>
    /// Blank parts are dropped, so Address "Main St" with a blank CityName shows "Main St" with no
    /// trailing comma.
    /// </summary>
    public string AddressDisplay => AdresEksik
        ? "Sevk adresi yok"
        : string.Join(", ", new[] { Address, CityName }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
