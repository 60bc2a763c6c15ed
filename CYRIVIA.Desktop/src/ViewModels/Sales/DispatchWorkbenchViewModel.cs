/*
 * Holds the screen state for planning open orders onto one vehicle and building a dispatch list.
 * The state covers the order pool and its filters, vehicle, driver and warehouse choices, several
 * correction modals, a scenario panel, an edit session, a success modal and a leave confirmation.
 * Most state lives in `[ObservableProperty]` fields, which the toolkit's source generator turns
 * into public properties that notify bindings on change. The constructor only stores its
 * collaborators. The computed properties at the end read `Zones`, `PoolTotals` and `PoolOrders`
 * each time they are read, and they do not raise change notifications of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Depodan Çıkış ekranı: açık siparişler tek araca planlanır, çıkış listesi oluşturulur.
/// </summary>
public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Hands out new `CyriviaDbContext` instances on demand instead of one shared context. Under EF
    /// Core convention, each context created from it is owned and disposed by the caller.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly MainViewModel _mainViewModel;

    /// <summary>
    /// Every collection field starts as an empty instance, so bindings and the LINQ getters below
    /// never see null unless a property is set to null. A generated setter notifies only when the
    /// whole collection is replaced; adding or removing items is reported by `ObservableCollection`
    /// itself.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PoolOrderItem> _poolOrders = new();
    [ObservableProperty] private ObservableCollection<ZoneChipItem> _zones = new();
    [ObservableProperty] private DispatchPoolTotalsDto _poolTotals = new();
    [ObservableProperty] private ObservableCollection<string> _poolWarnings = new();

    public override string RequiredPermissionCode => "SALES.DISPATCH.CREATE";

    public AddressFormViewModel AdresFormu { get; }

    /// <summary>
    /// Defaults to true, so this panel starts open when the page is created.
    /// </summary>
    [ObservableProperty] private bool _isSagPanelAcik = true;
    [ObservableProperty] private PoolOrderItem? _selectedOrder;
    [ObservableProperty] private ObservableCollection<PoolLineItem> _selectedOrderLines = new();
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The preset starts as the literal "Tümü"; any code comparing presets must match this exact
    /// string.
    /// </summary>
    [ObservableProperty] private string _activeDatePreset = "Tümü";
    [ObservableProperty] private bool _isKalemlerPaneliAcik;

    // Gelişmiş filtreler (Görsel 2): il, ilçe, teslimat bölgesi, ürün, müşteri.
    [ObservableProperty] private ObservableCollection<IlSecenek> _ilSecenekleri = new();
    [ObservableProperty] private ObservableCollection<IlceSecenek> _ilceSecenekleri = new();
    [ObservableProperty] private ObservableCollection<BolgeSecenek> _bolgeSecenekleri = new();
    [ObservableProperty] private ObservableCollection<UrunSecenek> _urunSecenekleri = new();
    [ObservableProperty] private ObservableCollection<MusteriSecenek> _musteriSecenekleri = new();

    /// <summary>
    /// Null means no zone key is selected.
    /// </summary>
    [ObservableProperty] private string? _selectedZoneKey = null;
    [ObservableProperty] private bool _onlyPartiallyShipped;
    [ObservableProperty] private bool _onlyMissingAddress;
    [ObservableProperty] private IlSecenek? _selectedCity;
    [ObservableProperty] private IlceSecenek? _selectedDistrict;
    [ObservableProperty] private BolgeSecenek? _selectedZone;
    [ObservableProperty] private UrunSecenek? _selectedProduct;
    [ObservableProperty] private MusteriSecenek? _selectedCustomer;
    private bool _filtreDolduruluyor;

    [ObservableProperty] private VehicleSecenek? _selectedVehicle;
    [ObservableProperty] private SoforSecenek? _selectedDriver;
    [ObservableProperty] private string? _trailerPlate;
    [ObservableProperty] private string? _manuelPlaka;
    /// <summary>
    /// `DateTime.Now` is evaluated once, when the view model is constructed, using the local clock.
    /// A page kept open past midnight therefore keeps the earlier date until the value is set
    /// again.
    /// </summary>
    [ObservableProperty] private DateTime? _dispatchDate = DateTime.Now;
    [ObservableProperty] private int _warehouseId;
    [ObservableProperty] private VehicleLoadItem? _sepet;
    private bool _eksikBilgiOnayli;
    [ObservableProperty] private ObservableCollection<VehicleSecenek> _availableVehicles = new();
    [ObservableProperty] private ObservableCollection<SoforSecenek> _availableDrivers = new();
    [ObservableProperty] private ObservableCollection<DepoSecenek> _warehouses = new();
    [ObservableProperty] private ObservableCollection<SepetSiparisGrubu> _sepetGruplari = new();
    /// <summary>
    /// The field is readonly, so the dictionary instance never changes, but its int-keyed entries
    /// can be added and removed freely.
    /// </summary>
    private readonly Dictionary<int, bool> _grupAcikDurumu = new();
    /// <summary>
    /// Not readonly, so the whole index can be replaced with a fresh dictionary rather than cleared
    /// in place.
    /// </summary>
    private Dictionary<int, PoolOrderItem> _havuzSiparisIndeksi = new();
    private HashSet<int> _gorunenSatirIdleri = new();
    [ObservableProperty] private ObservableCollection<UrunOzetSatiri> _urunOzetleri = new();

    // Düzeltme modalleri: adres, paket-palet ve şube.
    [ObservableProperty] private bool _isAdresModalOpen;
    [ObservableProperty] private ObservableCollection<AdresDuzeltmeSatiri> _adresDuzeltmeSatirlari = new();
    [ObservableProperty] private string _adresModalBaslik = "SEVK ADRESİ EKSİK SİPARİŞLER";
    [ObservableProperty] private string? _adresModalHata;
    [ObservableProperty] private bool _isPaketModalOpen;
    [ObservableProperty] private ObservableCollection<PaketDuzeltmeSatiri> _paketDuzeltmeSatirlari = new();
    [ObservableProperty] private string _paketModalBaslik = "PALET-BAŞINA-KOLİ TANIMSIZ ÜRÜNLER";
    [ObservableProperty] private string? _paketModalHata;
    [ObservableProperty] private bool _isSubeModalOpen;
    [ObservableProperty] private string _subeModalSiparisNo = "";
    [ObservableProperty] private string _subeModalMusteri = "";
    [ObservableProperty] private SubeSecenek? _seciliSube;
    [ObservableProperty] private ObservableCollection<SubeSecenek> _subeSecenekleri = new();
    [ObservableProperty] private string? _subeModalHata;
    [ObservableProperty] private string _subeModalDurumNotu = "";
    private int _subeModalAktifSubeSayisi;
    private int? _subeModalOrderId;
    private int? _subeModalMevcutSubeId;
    /// <summary>
    /// Each change of this flag raises `CanExecuteChanged` on `SaveSubeCommand`, so a bound button
    /// re-queries whether it may run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveSubeCommand))]
    private bool _subeKaydiKilitli;

    // Şube kartı modalı.
    [ObservableProperty] private bool _isSubeKartiModalOpen;
    [ObservableProperty] private string _subeKartiSiparisNo = "";
    [ObservableProperty] private string _subeKartiAnaMusteri = "";
    [ObservableProperty] private string _subeKartiKodu = "";
    [ObservableProperty] private string _subeKartiAd = "";
    [ObservableProperty] private string? _subeKartiTelefon;
    [ObservableProperty] private ObservableCollection<TeslimatBolgesiSecenekDto> _teslimatBolgeleri = new();
    [ObservableProperty] private TeslimatBolgesiSecenekDto? _seciliTeslimatBolgesi;
    [ObservableProperty] private int? _subeKartiRotaSirasi;
    [ObservableProperty] private string? _subeKartiModalHata;
    private int? _subeKartiBranchId;
    private int? _subeKartiAnaMusteriId;

    // Adres içerik modalı.
    [ObservableProperty] private bool _isAdresIcerikModalOpen;
    [ObservableProperty] private string _adresIcerikSiparisNo = "";
    [ObservableProperty] private string _adresIcerikSahip = "";
    [ObservableProperty] private string _adresIcerikKullanimNotu = "";
    [ObservableProperty] private bool _adresIcerikPaylasimli;
    [ObservableProperty] private string? _adresIcerikModalHata;
    private int? _adresIcerikOrderId;
    private int _adresIcerikAddressId;
    private int _adresIcerikSahipId;

    // Senaryo panosu.
    [ObservableProperty] private bool _isScenarioPanelOpen;
    [ObservableProperty] private ObservableCollection<DispatchScenarioDto> _scenarios = new();
    [ObservableProperty] private ObservableCollection<string> _scenarioWarnings = new();
    /// <summary>
    /// Starts at 3 until the user changes it.
    /// </summary>
    [ObservableProperty] private int _scenarioVehicleCount = 3;

    // Açık liste düzenleme/revize oturumu.
    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private string _editDispatchNumber = "";
    [ObservableProperty] private string _editStatusText = "";
    [ObservableProperty] private bool _isReadOnlyMode;
    private int? _editListId;
    private bool _duzenlemeYukleniyor;

    // Elle şoför girişi formu.
    [ObservableProperty] private bool _isElleSoforFormAcik;
    [ObservableProperty] private string? _elleSoforAd;
    [ObservableProperty] private string? _elleSoforTc;
    [ObservableProperty] private string? _elleSoforTel;
    /// <summary>
    /// Nullable list of unnamed `(int, decimal)` pairs that starts as null, so any reader must
    /// handle both null and empty.
    /// </summary>
    private List<(int, decimal)>? _bekleyenKalemler;

    // Kayıt sonrası başarı modalı.
    private bool _toplamAskida;
    [ObservableProperty] private bool _isKayitBasariModalOpen;
    [ObservableProperty] private DispatchListSummaryDto? _kaydedilenListe;
    [ObservableProperty] private string _kayitBasariBaslik = "";
    [ObservableProperty] private string _kayitBasariDurum = "";
    [ObservableProperty] private string _kayitBasariNotu = "";
    [ObservableProperty] private string _kayitBasariPlaka = "—";
    [ObservableProperty] private string _kayitBasariSurucu = "—";
    [ObservableProperty] private string _kayitBasariSayaclar = "";
    [ObservableProperty] private string? _kayitBasariEkNumaralar;
    [ObservableProperty] private string? _kayitBasariUyari;
    /// <summary>
    /// Compile-time constant, so its text is inlined wherever it is used.
    /// </summary>
    private const string SevkDuzeltmeKaynagi = "Depo Çıkışı";

    // Ekrandan çıkışta kaydetme onayı.
    private bool _kaydedildi;
    /// <summary>
    /// Starts as null; it holds at most one deferred action at a time.
    /// </summary>
    private Action? _bekleyenCikis;
    [ObservableProperty] private bool _isLeaveConfirmOpen;

    /// <summary>
    /// Passes a fixed title, subtitle and icon key to `PageViewModel`, then stores the three
    /// collaborators without null checks.
    /// </summary>
    public DispatchWorkbenchViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        MainViewModel mainViewModel,
        AddressFormViewModel adresFormu)
        : base("Depo Çıkışı", "Açık siparişleri tek araca planlayın, çıkış listesi oluşturun", "TruckFast")
    {
        _contextFactory = contextFactory;
        _mainViewModel = mainViewModel;
        AdresFormu = adresFormu;
    }

    /// <summary>
    /// Counts across `Zones` on every read, so the cost grows with the number of zones.
    /// </summary>
    public int DerivedZoneCount => Zones.Count(z => z.IsDerived);

    public bool HasDerivedZones => DerivedZoneCount > 0;

    /// <summary>
    /// When some zones are defined, the first message reports how many were derived; for 5 zones
    /// with 2 derived it yields "2 bölge tanımlı değil…". When every zone is derived (for example 3
    /// of 3), or `Zones` is empty (0 equals 0), the second message explains that grouping falls
    /// back to the address's province.
    /// </summary>
    public string ZoneSourceNote => DerivedZoneCount != Zones.Count
        ? $"{DerivedZoneCount} bölge tanımlı değil, sevk adresinin ilinden türetildi."
        : "Tanımlı teslimat bölgesi yok — gruplama sevk adresinin İLİNE göre yapılıyor. "
          + "Bölge tanımlarsanız (Müşteriler ▸ Teslimat Bölgeleri) il gruplaması yerine onlar kullanılır.";

    public bool PoolWarningsVar => PoolWarnings.Count > 0;
    /// <summary>
    /// Reads the counts from `PoolTotals`, not from `PoolOrders`, so these flags follow the totals
    /// object and change only when a new one is assigned.
    /// </summary>
    public bool AdresEksikVar => PoolTotals.MissingAddressOrders > 0;
    public bool PaletEksikVar => PoolTotals.UnknownPalletLines > 0;
    /// <summary>
    /// True when either count is above zero; both must be zero for this to be false.
    /// </summary>
    public bool DuzeltmeGerekli => AdresEksikVar || PaletEksikVar;

    /// <summary>
    /// Flattens the lines of every pool order, keeps those whose `Kaynak.PalletUnknown` is set, and
    /// counts distinct `ProductId` values. For example, product 7 in two orders plus product 9 in
    /// one order gives 2.
    /// </summary>
    public int PaletEksikUrunSayisi => PoolOrders.SelectMany(o => o.Lines).Where(l => l.Kaynak.PalletUnknown)
        .Select(l => l.ProductId).Distinct().Count();
    /// <summary>
    /// Combines the distinct product count with `PoolTotals.UnknownPalletLines`, which comes from a
    /// different source and may differ from the line count. With 2 products and 3 lines in the
    /// totals, it reads "PALET DÜZELT (2 ürün · 3 satır)".
    /// </summary>
    public string PaletDuzeltmeEtiketi => $"PALET DÜZELT ({PaletEksikUrunSayisi} ürün · {PoolTotals.UnknownPalletLines} satır)";
}
