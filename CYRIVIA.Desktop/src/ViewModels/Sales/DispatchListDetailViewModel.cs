/*
 * Backs a dispatch-list detail screen that exposes header data, item statistics, an ordered list
 * of route stops, shipment documents and stock-decision state as bindable properties. Reordering
 * stops, either by moving the selected stop or with the optimizer, renumbers them and then
 * recomputes the route through the geocoding service. When that service returns null, the route
 * falls back to a straight-line estimate. The result is persisted through the dispatch service
 * only when one was injected and the status allows writing, and RouteUpdated is then raised so the
 * view can redraw the map. The two panel flags combine into a wide-map mode.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using MapsuiLayers = Mapsui.Layers;
using MapsuiStyles = Mapsui.Styles;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Etkileşimli çıkış listesi detay ekranı — rota planlayıcı.
/// Durakları sırala, rota mesafe/süre canlı hesapla.
/// </summary>
public partial class DispatchListDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly IGeocodingService _geocodingService;
    /// <summary>
    /// The optional services default to null. Without _dispatchService the route is still computed
    /// and shown on screen but is never persisted.
    /// </summary>
    private readonly IDispatchListService? _dispatchService;
    private readonly IDepotLocationService? _depoKonumu;
    private readonly IAuthService? _auth;
    /// <summary>
    /// When _authz is null, CanDecideStock is false for everyone.
    /// </summary>
    private readonly IAuthorizationService? _authz;

    // ── Header ──
    [ObservableProperty] private int _dispatchListId;
    [ObservableProperty] private string _dispatchNumber = string.Empty;
    [ObservableProperty] private DispatchListStatus _status;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _vehiclePlate = string.Empty;
    [ObservableProperty] private string _trailerPlate = string.Empty;
    [ObservableProperty] private string _driverName = string.Empty;
    [ObservableProperty] private string _warehouseName = string.Empty;
    [ObservableProperty] private DateTime _dispatchDate;
    [ObservableProperty] private string _notes = string.Empty;

    // ── Stats ──
    [ObservableProperty] private int _totalItems;
    [ObservableProperty] private int _preparedItems;
    [ObservableProperty] private int _pendingItems;
    [ObservableProperty] private int _cancelledItems;
    [ObservableProperty] private double _preparationPercent;
    [ObservableProperty] private double _totalRouteDistance;
    [ObservableProperty] private string _estimatedDuration = string.Empty;
    [ObservableProperty] private int _stopCount;
    [ObservableProperty] private string _totalQuantitySummary = string.Empty;
    [ObservableProperty] private bool _showLotColumns;
    [ObservableProperty] private ObservableCollection<DispatchDetailItemDto> _detailItems = new();
    [ObservableProperty] private ICollectionView? _detailItemsView;
    [ObservableProperty] private ObservableCollection<DispatchItemGroup> _itemGroups = new();

    // ── Rota planlayıcı (etkileşimli) ──
    [ObservableProperty] private ObservableCollection<DetailRoutePoint> _routePoints = new();
    [ObservableProperty] private string? _routeSource;
    [ObservableProperty] private DateTime? _routeComputedAt;
    /// <summary>
    /// While true, the depot is appended as the last waypoint, so the closing leg back to the depot
    /// is part of the distance and duration.
    /// </summary>
    [ObservableProperty] private bool _returnToDepot = true;
    [ObservableProperty] private int _warehouseId;
    /// <summary>
    /// The depot coordinates are the first waypoint of every computed route and the origin handed
    /// to the optimizer.
    /// </summary>
    [ObservableProperty] private decimal _depotLatitude;
    [ObservableProperty] private decimal _depotLongitude;
    [ObservableProperty] private string _depotName = "MERKEZ AMBAR";

    /// <summary>
    /// Last computed duration in whole minutes, written only by SureyiYaz. RouteDurationText and
    /// the persisted route DTO read it, and a value of 0 or less makes the duration text show a
    /// dash.
    /// </summary>
    private int SonSureDk;

    // Geniş Görünüm: duraklar ve kalemler panelleri ikisi de kapalı → harita tüm alanı kaplar.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGenisHaritaModu)), NotifyPropertyChangedFor(nameof(GenisHaritaIpucu))]
    private bool _isDuraklarPaneliAcik = true;

    /// <summary>
    /// Because of NotifyPropertyChangedFor, toggling either panel also refreshes IsGenisHaritaModu
    /// and its hint text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGenisHaritaModu)), NotifyPropertyChangedFor(nameof(GenisHaritaIpucu))]
    private bool _isKalemlerPaneliAcik = true;

    // Belgeler paneli başlıktaki 📄 butonuyla kapatılıp açılabilir (varsayılan: açık)
    [ObservableProperty] private bool _isBelgelerPaneliAcik = true;

    public DispatchListDetailViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider,
        IGeocodingService geocodingService,
        IDispatchListService? dispatchService = null,
        IDepotLocationService? depoKonumu = null,
        IAuthService? auth = null,
        IAuthorizationService? authz = null)
        : base("Çıkış Listesi Detayı", "", "ClipboardList")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _geocodingService = geocodingService;
        _dispatchService = dispatchService;
        _depoKonumu = depoKonumu;
        _auth = auth;
        _authz = authz;
    }

    /// <summary>Her iki yer paneli de kapalı → geniş harita modu.</summary>
    public bool IsGenisHaritaModu => !IsDuraklarPaneliAcik && !IsKalemlerPaneliAcik;

    public string GenisHaritaIpucu => IsGenisHaritaModu
        ? "Geniş görünümden çık — durak ve kalem panellerini geri aç"
        : "Geniş görünüm — durak ve kalem panellerini birlikte daralt, harita büyüsün";

    /// <summary>Geniş harita modunu aç/kapa: iki paneli birlikte kapatır ya da birlikte açar.</summary>
    [RelayCommand]
    private void ToggleGenisHarita()
    {
        // Reading the current mode and assigning it to both flags inverts it. In wide mode both
        // flags are false, so hedef is true and both panels reopen. If either panel is open, hedef
        // is false and both close, so a half-open layout goes straight to wide mode.
        var hedef = IsGenisHaritaModu;
        IsDuraklarPaneliAcik = hedef;
        IsKalemlerPaneliAcik = hedef;
    }

    /// <summary>Kalem şeridi özeti.</summary>
    public string KalemSeridiOzeti => $"{TotalItems} kalem · {PreparedItems} hazır";

    /// <summary>Rota yeniden hesaplanınca code-behind'ın dinlediği olay (haritayı çiz).</summary>
    public event Action? RouteUpdated;

    /// <summary>
    /// Maps the source strings written by RotayiHesaplaVeYazAsync to a badge with the computation
    /// time; any other value, including null, reads as not computed.
    /// </summary>
    public string RouteSourceBadge => RouteSource switch
    {
        "GoogleRoutes" => $"Gerçek yol · {RouteComputedAt:dd.MM HH:mm}",
        "Haversine" => $"Kuş uçuşu tahmin — gerçek yol alınamadı · {RouteComputedAt:dd.MM HH:mm}",
        _ => "Rota hesaplanmadı",
    };
    public bool HasRouteSource => !string.IsNullOrEmpty(RouteSource);
    /// <summary>
    /// A route counts only when a source is set and the distance is positive, so a 0 km result
    /// still reads as no route.
    /// </summary>
    public bool HasRoute => !string.IsNullOrEmpty(RouteSource) && TotalRouteDistance > 0;
    public bool IsRouteEstimated => RouteSource == "Haversine"; // yaklaşık, yönlü yol değil
    /// <summary>
    /// Stops without coordinates are left out of the computed route entirely, so this count says
    /// how many stops the distance and map do not cover.
    /// </summary>
    public int MissingCoordinateCount => RoutePoints.Count(p => !p.HasCoordinates);
    public bool HasMissingCoordinates => MissingCoordinateCount > 0;

    /// <summary>Rota hem gerçek yoldan gelmiş hem eksiksiz koordinatla hesaplanmış mı?</summary>
    public bool IsRouteTrustworthy => HasRoute && !IsRouteEstimated && !HasMissingCoordinates;

    /// <summary>
    /// Estimated routes get a "≈ " prefix. For example, a stored 12.3 km from a straight-line
    /// estimate prints as "≈ 12.3 km", using the current culture's N1 format.
    /// </summary>
    public string RouteDistanceText => HasRoute
        ? $"{(IsRouteEstimated ? "≈ " : "")}{TotalRouteDistance:N1} km"
        : "Hesaplanmadı";
    /// <summary>Tahmini (kuş uçuşu) rotada süre 10 dakikaya yukarı yuvarlanır.</summary>
    public string RouteDurationText
    {
        get
        {
            // Returns a dash when there is no route or no positive duration. A real-road duration
            // is returned as EstimatedDuration unchanged.
            if (!HasRoute || SonSureDk <= 0) return "—";
            if (!IsRouteEstimated) return EstimatedDuration; // gerçek yoldan, doğrudan
            // Example: 47 minutes becomes ceil(4.7) × 10 = 50 and shows "~50 dk"; 125 minutes
            // becomes 130 and shows "~2 sa 10 dk".
            var dk = (int)(Math.Ceiling(SonSureDk / 10.0) * 10);
            var sa = dk / 60;
            var kalan = dk % 60;
            return sa > 0 ? $"~{sa} sa {kalan} dk" : $"~{kalan} dk";
        }
    }

    /// <summary>
    /// Bu listenin rotası yazılabilir mi? Yola çıkmış, tamamlanmış, iptal edilmiş
    /// veya kısmi teslim edilmiş listelerin rotası değiştirilmez.
    /// </summary>
    public bool RotaYazilabilir => Status switch
    {
        DispatchListStatus.Shipped => false,
        DispatchListStatus.Delivered => false,
        DispatchListStatus.Cancelled => false,
        DispatchListStatus.PartialDelivery => false,
        _ => true,
    };

    /// <summary>
    /// Rotayı yeniden hesapla butonu: uygun statü ve en az bir koordinatlı durak gerekir.
    /// </summary>
    public bool RotaYenidenHesaplanabilir =>
        RotaYazilabilir && RoutePoints.Any(p => p.HasCoordinates);

    /// <summary>
    /// Covers the same three cases as RotaYenidenHesaplanabilir: a historical status, no stop with
    /// coordinates, or a recompute that is allowed.
    /// </summary>
    public string RecomputeRouteHint => RotaYazilabilir
        ? (RoutePoints.Any(p => p.HasCoordinates)
            ? "Rotayı yeniden hesaplar ve KALICI yazar (harita ve mesafe tazelenir)."
            : "Hiçbir durakta koordinat yok — hesaplanacak rota yok. Önce durakların sevk adresini düzeltin.")
        : "Bu listenin rotası TARİHTİR (yola çıktı/teslim/iptal/kısmi teslim) — üzerine yazılmaz.";

    /// <summary>
    /// The route indicators are plain computed getters, so nothing notifies the view when their
    /// inputs change. Call this after RouteSource, the distance, the stops or Status change, so the
    /// bindings, the command state and the warning lines all refresh together.
    /// </summary>
    private void RotaGostergeleriniTazele()
    {
        OnPropertyChanged(nameof(HasRoute));
        OnPropertyChanged(nameof(IsRouteEstimated));
        OnPropertyChanged(nameof(MissingCoordinateCount));
        OnPropertyChanged(nameof(HasMissingCoordinates));
        OnPropertyChanged(nameof(IsRouteTrustworthy));
        OnPropertyChanged(nameof(RouteDistanceText));
        OnPropertyChanged(nameof(RouteDurationText));
        OnPropertyChanged(nameof(RouteSourceBadge));
        OnPropertyChanged(nameof(HasRouteSource));
        OnPropertyChanged(nameof(RotaYazilabilir));
        OnPropertyChanged(nameof(RotaYenidenHesaplanabilir));
        OnPropertyChanged(nameof(RecomputeRouteHint));
        // The recompute button's CanExecute is RotaYenidenHesaplanabilir; without this call the
        // button keeps its previous enabled state.
        RecomputeRouteCommand.NotifyCanExecuteChanged();
        RotaUyarilariniTazele();
    }

    // Rota uyarı satırları (eksik koordinat/adres, tahmini mesafe, hesaplanmamış rota).
    [ObservableProperty] private ObservableCollection<string> _routeWarnings = new();
    public bool HasRouteWarnings => RouteWarnings.Count > 0;

    /// <summary>
    /// Builds the warning lines from scratch on each call. Example: 5 stops, 2 without coordinates,
    /// 1 with an empty address and an estimated route give three lines.
    /// </summary>
    private void RotaUyarilariniTazele()
    {
        var liste = new List<string>();
        var toplam = RoutePoints.Count;
        var eksik = MissingCoordinateCount;
        var adresiz = RoutePoints.Count(p => p.AdresEksik);
        // The "no stop has coordinates" and "some stops lack coordinates" lines are mutually
        // exclusive.
        if (toplam > 0 && eksik == toplam)
            liste.Add("Hiçbir durakta koordinat yok — mesafe hesaplanamaz, harita boş kalır.");
        else if (eksik > 0)
            liste.Add($"{eksik} durakta koordinat yok — mesafe ve harita bu durakları KAPSAMIYOR.");
        if (adresiz > 0)
            liste.Add($"{adresiz} durakta sevk adresi boş — şoför adresi göremez.");
        if (IsRouteEstimated)
        {
            // Sebep — yol servisinin son çağrıdaki uyarısı.
            var sebep = _geocodingService.SonSaglayiciUyarisi;
            liste.Add("Mesafe/süre KUŞ UÇUŞU tahmindir (gerçek yol servisi yanıt vermedi) — sapma yüksek olabilir."
                + (string.IsNullOrWhiteSpace(sebep) ? "" : $" Sebep: {sebep}"));
        }
        // The "not computed" line appears only when at least one stop has coordinates, because
        // otherwise the all-missing line already explains why there is no route.
        if (!HasRoute && toplam > 0 && eksik < toplam)
            liste.Add("Rota henüz hesaplanmadı — \"Yeniden Hesapla\" ile güncelleyin.");
        // Assigning a new collection instance, rather than editing the old one, raises the change
        // notification for RouteWarnings.
        RouteWarnings = new ObservableCollection<string>(liste);
    }

    [RelayCommand]
    private void ClearErrorMsg() => ErrorMessage = null;

    /// Duraklar paneli — aç/kapa.
    [RelayCommand]
    private void ToggleDuraklarPaneli() => IsDuraklarPaneliAcik = !IsDuraklarPaneliAcik;

    /// Kalemler paneli — aç/kapa.
    [RelayCommand]
    private void ToggleKalemlerPaneli() => IsKalemlerPaneliAcik = !IsKalemlerPaneliAcik;

    /// Belgeler paneli — aç/kapa.
    [RelayCommand]
    private void ToggleBelgelerPaneli() => IsBelgelerPaneliAcik = !IsBelgelerPaneliAcik;

    // Son hesaplanan gerçek yol çizgisi (GoogleRoutes); kuş uçuşu tahminde null.
    public List<(double Lat, double Lng)>? LastRoutePolyline { get; private set; }

    /// <summary>
    /// The button is disabled for historical statuses and when no stop has coordinates.
    /// </summary>
    [RelayCommand(CanExecute = nameof(RotaYenidenHesaplanabilir))]
    private async Task RecomputeRouteAsync()
    {
        try
        {
            IsLoading = true;
            // Any exception from computing or persisting is shown through SetError. RouteUpdated
            // fires only on success, and IsLoading is cleared in every case.
            await RotayiHesaplaVeYazAsync(zorla: true);
            RouteUpdated?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Rota yeniden hesaplanamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rotayı gerçek yol servisiyle hesaplar (yanıt yoksa kuş uçuşu tahmin) ve
    /// servis bağlıysa ve rota yazılabilirse DispatchList'e KALICI yazar.
    /// </summary>
    private async Task RotayiHesaplaVeYazAsync(bool zorla)
    {
        // Only stops with coordinates become waypoints. When there are none, the method returns
        // and leaves the previous distance, duration and source untouched.
        var duraklar = RoutePoints.Where(p => p.HasCoordinates).ToList();
        if (duraklar.Count == 0) return;

        // Waypoint order is the depot, then the stops in their current RoutePoints order, then the
        // depot again if ReturnToDepot is set. For example, two stops with a return give 4
        // waypoints and 3 legs.
        var points = new List<RouteWaypoint>
        {
            // İlk nokta depo.
            new(DepotLatitude, DepotLongitude, DepotName)
        };
        points.AddRange(duraklar.Select(p => new RouteWaypoint(p.Latitude!.Value, p.Longitude!.Value, p.CustomerName)));
        if (points.Count < 2) return;
        if (ReturnToDepot) points.Add(new(DepotLatitude, DepotLongitude, DepotName));

        // A null result is treated as the road service not answering and triggers the
        // straight-line fallback.
        var route = await _geocodingService.ComputeRouteAsync(points);
        string kaynak;
        if (route != null)
        {
            // The distance is rounded to one decimal before it is stored, and the persisted
            // DistanceKm uses this rounded value.
            TotalRouteDistance = Math.Round(route.DistanceKm, 1);
            SureyiYaz(route.DurationMinutes);
            LastRoutePolyline = route.DecodedPoints;
            kaynak = "GoogleRoutes";
        }
        else
        {
            // Gerçek yol servisi yanıt vermedi: kuş uçuşu mesafe, ~40 km/sa ile süre tahmini.
            double toplam = 0;
            // Sum the straight-line legs in list order, starting at the depot. With ReturnToDepot
            // the depot is also the last point, so the closing leg is included.
            for (int i = 1; i < points.Count; i++) toplam += Haversine(points[i - 1], points[i]);
            TotalRouteDistance = Math.Round(toplam, 1);
            // The duration assumes 40 km/h. For example, 30 km of straight-line legs gives 30 / 40
            // × 60 = 45 minutes.
            SureyiYaz(toplam / 40.0 * 60.0);
            LastRoutePolyline = null;
            kaynak = "Haversine";
        }
        // The source and timestamp are set whether or not the route is persisted afterwards.
        RouteSource = kaynak;
        RouteComputedAt = DateTime.Now;

        // Kalıcı yazma — yalnız servis bağlıysa ve rota yazılabilirse.
        if (_dispatchService != null && RotaYazilabilir)
        {
            // EncodedPolyline is null for straight-line estimates, and StopCount counts only stops
            // with coordinates. In the stop-order map, stops with StopKey 0 are excluded, and
            // stops sharing a key collapse to their smallest RouteOrder; for example, key 7 at
            // positions 2 and 5 is stored as 2.
            var dto = new CYRIVIA.Application.DTOs.Sales.DispatchRouteDto
            {
                DistanceKm = (decimal)TotalRouteDistance,
                DurationMinutes = SonSureDk,
                EncodedPolyline = route?.EncodedPolyline,
                Source = kaynak,
                StopCount = duraklar.Count,
                ReturnToDepot = ReturnToDepot,
                // Durak sırası rotayla birlikte kaydedilir.
                StopOrderByStopKey = RoutePoints
                    .Where(p => p.StopKey != 0)
                    .GroupBy(p => p.StopKey)
                    .ToDictionary(g => g.Key, g => g.Min(p => p.RouteOrder))
            };
            // Exceptions from saving propagate to the callers, which report them through SetError.
            await _dispatchService.SetRouteAsync(DispatchListId, dto);
        }
    }

    private void SureyiYaz(double dakika)
    {
        // Rounds to whole minutes before formatting. For example, 125.4 minutes becomes 125 and
        // shows "2 sa 5 dk", while 45 minutes shows "45 dk".
        SonSureDk = (int)Math.Round(dakika);
        var s = SonSureDk / 60;
        var d = SonSureDk % 60;
        EstimatedDuration = s > 0 ? $"{s} sa {d} dk" : $"{d} dk";
    }

    private static List<(double Lat, double Lng)>? PolylineCoz(string? encoded)
    {
        try
        {
            var noktalar = Infrastructure.Services.GeocodingService.PolylineCoz(encoded);
            return noktalar.Count > 0 ? noktalar : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Seçili durağı bir yukarı taşır.</summary>
    [RelayCommand]
    private Task MoveStopUpAsync() => DuragiTasiAsync(-1);

    /// <summary>Seçili durağı bir aşağı taşır.</summary>
    [RelayCommand]
    private Task MoveStopDownAsync() => DuragiTasiAsync(+1);

    private async Task DuragiTasiAsync(int yon)
    {
        // Doing nothing is deliberate when no stop is selected or the move would leave the list.
        // For example, moving the first stop up gives a target of -1 and returns.
        if (SelectedStop == null) return;
        var index = RoutePoints.IndexOf(SelectedStop);
        var hedef = index + yon;
        if (index < 0 || hedef < 0 || hedef >= RoutePoints.Count) return;

        // Move keeps the same stop instances; renumbering and the route recompute-and-persist then
        // follow.
        RoutePoints.Move(index, hedef);
        YenidenNumarala();
        await RotaDegistiAsync();
    }

    /// <summary>Koordinatlı durakları en kısa rotaya göre otomatik sıralar;
    /// koordinatsız duraklar sona eklenir.</summary>
    [RelayCommand]
    private async Task AutoOptimizeRouteAsync()
    {
        // With fewer than two coordinate stops there is nothing to order, so the existing order
        // stays.
        var list = RoutePoints.Where(p => p.HasCoordinates).ToList();
        if (list.Count < 2) return;

        try
        {
            IsLoading = true;
            var svc = new CYRIVIA.Infrastructure.Services.RouteOptimizationService();
            var routePoints = list.Select(p => new CYRIVIA.Infrastructure.Services.RoutePoint
            {
                Key = p.StopKey, CustomerName = p.CustomerName,
                Latitude = p.Latitude, Longitude = p.Longitude
            }).ToList();
            // The optimizer receives only stops with coordinates and starts from the depot
            // coordinates.
            var optimized = svc.OptimizeRoute(routePoints, DepotLatitude, DepotLongitude);
            // Map the optimised points back to the existing stop objects by position, since
            // several stops can share a StopKey.
            var ordered = optimized.Select(r => list[routePoints.IndexOf(r)]).ToList();
            // Stops without coordinates keep their relative order and are placed after all the
            // optimized ones.
            ordered.AddRange(RoutePoints.Where(p => !p.HasCoordinates)); // koordinatsızlar sonda

            // Replacing the collection instance, rather than reordering it in place, raises the
            // change notification for RoutePoints so bound views pick up the new order.
            RoutePoints = new ObservableCollection<DetailRoutePoint>(ordered);
            YenidenNumarala();
            await RotaDegistiAsync();
        }
        catch (Exception ex)
        {
            SetError("Rota otomatik sıralanamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Durakları mevcut sıraya göre 1'den numaralar ve kalem sırasını tazeler.</summary>
    private void YenidenNumarala()
    {
        // Numbering starts at 1 in the current collection order and overwrites every stop's
        // previous RouteOrder.
        var sira = 1;
        foreach (var durak in RoutePoints)
            durak.RouteOrder = sira++;
        KalemSirasiniDuraklaraGoreTazele();
    }

    /// <summary>
    /// Shared by the move and optimize paths. It reports errors through SetError instead of
    /// throwing, and unlike RecomputeRouteAsync it does not set IsLoading itself.
    /// </summary>
    private async Task RotaDegistiAsync()
    {
        try
        {
            // Sırası değişen rota yeniden hesaplanır, DispatchList'e kalıcı yazılır,
            // harita güncellenir (RouteUpdated).
            await RotayiHesaplaVeYazAsync(zorla: true);
            RouteUpdated?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Rota güncellenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Great-circle distance in kilometres on a sphere of radius 6371 km, with the decimal
    /// coordinates converted to double. For example, one degree of latitude along a meridian gives
    /// about 111.2 km.
    /// </summary>
    private static double Haversine(RouteWaypoint a, RouteWaypoint b)
    {
        const double R = 6371;
        static double Rad(double d) => d * Math.PI / 180;
        // Rad converts degree differences to radians before the haversine terms are formed.
        var dLat = Rad((double)(b.Latitude - a.Latitude));
        var dLon = Rad((double)(b.Longitude - a.Longitude));
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad((double)a.Latitude)) * Math.Cos(Rad((double)b.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * R * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
    }

    // ═══════════════════════════════════════════════════════════════
    // SEVKİYAT BELGELERİ
    // ═══════════════════════════════════════════════════════════════

    [ObservableProperty] private ObservableCollection<DispatchDraftNoteDto> _dispatchDeliveryNotes = new();

    /// <summary>Belgeler listesi doluyken panel gösterilir.</summary>
    public bool HasDispatchDeliveryNotes => DispatchDeliveryNotes.Count > 0;

    // Stok bekleme kararı.
    [ObservableProperty] private ObservableCollection<StockDecisionRow> _stockDecisionRows = new();
    /// <summary>
    /// The selected stop is the one the move-up and move-down commands act on; while it is null,
    /// those commands do nothing.
    /// </summary>
    [ObservableProperty] private DetailRoutePoint? _selectedStop;
    [ObservableProperty] private string? _stockDecisionNote;

    /// <summary>Stok karar paneli yalnız "Stok bekleniyor" statüsündeki listelerde görünür.</summary>
    public bool IsStockDecisionPanelVisible => Status == DispatchListStatus.StockCorrectionPending;

    /// <summary>Stok kararı yalnız yönetici veya sipariş onay yetkisi olan kullanıcıya açıktır.</summary>
    public bool CanDecideStock =>
        (_authz?.IsAdmin ?? false) || (_authz?.CanApprove("SALES.ORDERS.APPROVE") ?? false);
}
