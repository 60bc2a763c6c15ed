using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sevkiyat detay. Sefer bilgisi, durak planı, kalemler ve rota tek
/// ekranda toplanır.
/// </summary>
public partial class DispatchListDetailViewModel : PageViewModel
{
    // ── Header Fields ──
    [ObservableProperty]
    private string _trailerPlate = string.Empty;

    [ObservableProperty]
    private string _driverName = string.Empty;

    [ObservableProperty]
    private string _warehouseName = string.Empty;

    /// <summary>
    /// Holds DateTime.MinValue until a date is assigned.
    /// </summary>
    [ObservableProperty]
    private DateTime _dispatchDate;

    [ObservableProperty]
    private string _notes = string.Empty;

    // ── Progress Field ──
    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private int _preparedItems;

    [ObservableProperty]
    private int _pendingItems;

    [ObservableProperty]
    private int _cancelledItems;

    [ObservableProperty]
    private double _preparationPercent;

    // ── Route Fields ──
    [ObservableProperty]
    private double _totalRouteDistance;

    /// <summary>
    /// Holds display text rather than a time value, and starts as "0 dk" so the label is never
    /// blank.
    /// </summary>
    [ObservableProperty]
    private string _estimatedDuration = "0 dk";

    [ObservableProperty]
    private string _totalQuantitySummary = string.Empty;

    [ObservableProperty]
    private int _stopCount;

    /// <summary>
    /// Lot columns are shown by default.
    /// </summary>
    [ObservableProperty]
    private bool _showLotColumns = true;

    // ── Collections ──
    [ObservableProperty]
    private ObservableCollection<DispatchDetailItemDto> _detailItems = new();

    [ObservableProperty]
    private ObservableCollection<DispatchItemGroup> _itemGroups = new();

    /// <summary>
    /// Null until a view is assigned, so bindings must handle null.
    /// </summary>
    [ObservableProperty]
    private ICollectionView? _detailItemsView;

    /// <summary>
    /// Replacing this collection raises a property change, while adding or removing stops raises
    /// only the collection's own events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DetailRoutePoint> _routePoints = new();

    // ── Durak Paneli Aç/Kapat ──
    /// <summary>Üstteki Duraklar kartı açık mı? Varsayılan kapalı; haritaya yer açar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGenisHaritaModu))]
    [NotifyPropertyChangedFor(nameof(GenisHaritaIpucu))]
    private bool _isDuraklarPaneliAcik;

    /// <summary>Alttaki Kalemler akordeonu açık mı? Varsayılan kapalı; haritaya yer açar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGenisHaritaModu))]
    [NotifyPropertyChangedFor(nameof(GenisHaritaIpucu))]
    private bool _isKalemlerPaneliAcik;

    /// <summary>Üstteki Belgeler kartı açık mı?</summary>
    [ObservableProperty]
    private bool _isBelgelerPaneliAcik;

    // ── Route State ──
    [ObservableProperty]
    private bool _returnToDepot = true;

    /// <summary>
    /// Nullable but starts empty, so readers must treat both null and empty as having no route
    /// source.
    /// </summary>
    [ObservableProperty]
    private string? _routeSource = string.Empty;

    /// <summary>
    /// Stays null until a time is assigned, so bindings and formatting must handle null.
    /// </summary>
    [ObservableProperty]
    private DateTime? _routeComputedAt;

    [ObservableProperty]
    private int _warehouseId;

    [ObservableProperty]
    private decimal _depotLatitude;

    [ObservableProperty]
    private decimal _depotLongitude;

    [ObservableProperty]
    private string _depotName = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _routeWarnings = new();

    // ── Selected Stop ──
    [ObservableProperty]
    private DetailRoutePoint? _selectedStop;

    // ── Dispatch-Linked Delivery Note Entries ──
    [ObservableProperty]
    private ObservableCollection<DispatchDraftNoteDto> _dispatchDeliveryNotes = new();

    // ── Stock Decision ──
    [ObservableProperty]
    private ObservableCollection<StockDecisionRow> _stockDecisionRows = new();
}
