/*
 * Lets the user pick a product and a pallet type and keeps a local copy of carton dimensions,
 * pallet dimensions and stacking limits. It recomputes a layout through
 * PalletLayoutCalculator.Compute whenever one of those inputs changes. Every input property's
 * generated change hook calls Tazele, which marks the page dirty and runs Hesapla unless
 * _hesaplamayiBastir is set; bulk loaders set that flag, assign many fields, clear it and
 * recalculate once. Hesapla publishes the figures and sketch shapes and keeps the raw result in
 * _sonSonuc, which TaslakKaydetAsync persists as a PalletLoadPlan row and Pdf exports.
 * BirimDonusumuOlusturAsync first saves a dirty plan, then previews and applies it through
 * IPalletLoadPlanApplyService after two possible confirmations. Leaving the page goes through
 * RequestLeave, which stores the navigation action for the three leave commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.ViewModels.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Reporting.Warehouse;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Koli ölçüsü ve palet tipine göre palete kaç koli sığdığını hesaplayan
/// planlayıcı. Yerleşim <see cref="PalletLayoutCalculator"/> ile istemci
/// tarafında hesaplanır; plan kaydedilebilir, PDF yükleme talimatı ve birim
/// dönüşümü üretilebilir.
///
/// <para>Koli ölçüsü/brüt değeri istemci kopyasıdır. "Koli ölçüsünü ambalaj
/// tanımına yaz" seçeneği açıksa değer kayıt sırasında ambalaj tanımına geri
/// yazılır.</para>
/// </summary>
public partial class PalletLoadPlannerViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Each loading or saving method creates and disposes its own context from this factory, so no
    /// context is kept between operations.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPalletLoadPlanApplyService _applyService;
    /// <summary>
    /// Both services are optional; without them CanUserEdit is false and KullaniciId is null, so
    /// BirimDonusumuOlusturAsync always refuses and write-back calls receive a null user id.
    /// </summary>
    private readonly CYRIVIA.Desktop.Services.IAuthService? _auth;
    private readonly CYRIVIA.Desktop.Services.IAuthorizationService? _authorization;

    /// <summary>Ürün ana verisini (ambalaj tanımı, birim dönüşümü) değiştirme yetkisi.</summary>
    private bool CanUserEdit => _authorization?.CanEdit(RequiredPermissionCode) ?? false;

    /// <summary>
    /// Passed as the acting user id to both write-back calls of the apply service; null when there
    /// is no auth service or no current user.
    /// </summary>
    private int? KullaniciId => _auth?.CurrentUser?.Id;

    /// <summary>
    /// This same code is used as the page's view permission and also as the argument of the CanEdit
    /// check in CanUserEdit.
    /// </summary>
    public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

    public PalletLoadPlannerViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IPalletLoadPlanApplyService applyService,
        CYRIVIA.Desktop.Services.IAuthService? auth = null,
        CYRIVIA.Desktop.Services.IAuthorizationService? authorization = null)
        : base("Palet Yükleme Planlayıcı",
               "Koli ölçüsü ve palet tipine göre yerleşim, 3B görünüm ve birim dönüşümü",
               "PackageVariantClosed")
    {
        _contextFactory = contextFactory;
        _applyService = applyService;
        _auth = auth;
        _authorization = authorization;
    }

    /// <summary>Toplu alan atamaları sırasında yeniden hesaplamayı bastırır.</summary>
    private bool _hesaplamayiBastir;
    /// <summary>
    /// Raw result of the latest Hesapla call, stored even when it is invalid; TaslakKaydetAsync and
    /// Pdf check SonucGecerli together with it before using it, and KatmanKutulari reads its
    /// placements.
    /// </summary>
    private CYRIVIA.Domain.Helpers.PalletLayoutCalculator.LayoutResult? _sonSonuc;

    #region Plan üst verisi

    /// <summary>
    /// Elle is left out of the choices, which matches InitializeForEditAsync mapping a stored Elle
    /// pattern back to Otomatik.
    /// </summary>
    public static IEnumerable<CYRIVIA.Domain.Enums.LayerPatternMode> DesenSecenekleri
        => Enum.GetValues<CYRIVIA.Domain.Enums.LayerPatternMode>()
               .Where(d => d != CYRIVIA.Domain.Enums.LayerPatternMode.Elle);

    /// <summary>
    /// Above 100 percent the footprint exceeds the pallet through overhang, so the label changes;
    /// OnTabanDolulukYuzdeChanged raises change notification for this computed property.
    /// </summary>
    public string TabanDolulukEtiketi =>
        TabanDolulukYuzde > 100m ? "Taban kullanımı (taşmalı)" : "Taban doluluğu";

    /// <summary>
    /// Null means the plan has never been saved, and TaslakKaydetAsync then inserts a new row with
    /// a generated code instead of updating one.
    /// </summary>
    [ObservableProperty] private int? _planId;
    [ObservableProperty] private string _planKodu = string.Empty;
    [ObservableProperty] private string _planAdi = string.Empty;
    [ObservableProperty] private PalletLoadPlanStatus _durum = PalletLoadPlanStatus.Taslak;
    [ObservableProperty] private string? _notlar;

    #endregion

    #region Koli verisi (istemci kopyası)

    [ObservableProperty] private int? _urunId;
    [ObservableProperty] private string? _urunKodu;
    [ObservableProperty] private string? _urunAdi;
    [ObservableProperty] private string? _temelBirimKodu;

    /// <summary>Seçili ürünün koli ambalaj tanımları.</summary>
    [ObservableProperty] private ObservableCollection<KoliTanimSecenegi> _koliTanimlari = new();

    /// <summary>
    /// Setting this runs OnSeciliKoliTanimiChanged, which copies the definition's quantity,
    /// dimensions and gross weight into the carton fields below.
    /// </summary>
    [ObservableProperty] private KoliTanimSecenegi? _seciliKoliTanimi;
    [ObservableProperty] private decimal? _koliIciAdet;
    [ObservableProperty] private string? _olcuKaynagi;

    /// <summary>
    /// İşaretliyse plan kaydedilirken koli ölçüsü ve brüt ağırlığı seçili ambalaj
    /// tanımına geri yazılır.
    /// </summary>
    [ObservableProperty] private bool _olcuyuKartaYaz = true;

    /// <summary>
    /// Zero means the dimension is unknown; these are set by definition selection or by hand, and
    /// each change recalculates through its hook.
    /// </summary>
    [ObservableProperty] private decimal _koliUzunlukCm;
    [ObservableProperty] private decimal _koliGenislikCm;
    [ObservableProperty] private decimal _koliYukseklikCm;
    [ObservableProperty] private decimal? _koliBrutKg;

    #endregion

    #region Palet ve kısıtlar

    [ObservableProperty] private ObservableCollection<PalletType> _paletTipleri = new();
    [ObservableProperty] private PalletType? _seciliPaletTipi;

    /// <summary>İşaretliyken ölçü/yük elle girilir; seçilen palet tipinin ölçüsü uygulanmaz.</summary>
    [ObservableProperty] private bool _ozelPaletOlcusu;

    /// <summary>
    /// These defaults only hold until a pallet type is selected; OnSeciliPaletTipiChanged
    /// overwrites them unless OzelPaletOlcusu is checked.
    /// </summary>
    [ObservableProperty] private decimal _paletUzunlukCm = 120m;
    [ObservableProperty] private decimal _paletGenislikCm = 80m;
    [ObservableProperty] private decimal _paletTablaCm = 14.4m;
    [ObservableProperty] private decimal _paletDaraKg = 25m;
    [ObservableProperty] private decimal _maksToplamYukseklikCm = 180m;
    /// <summary>
    /// Hesapla passes this same value both as the pallet's MaxLoadWeightKg and as the constraint's
    /// MaxLoadWeightKg.
    /// </summary>
    [ObservableProperty] private decimal? _maksYukKg = 1500m;
    [ObservableProperty] private int? _maksKatman;
    /// <summary>
    /// Besides being a layout constraint, this sets the sketch margin in KrokiyiKur, with a floor
    /// of 2 cm.
    /// </summary>
    [ObservableProperty] private decimal _tasmaToleransiCm;

    /// <summary>
    /// DurusuKullan rewrites YanYatabilir and UcUstuDikilebilir to match a chosen orientation but
    /// never touches Donebilir.
    /// </summary>
    [ObservableProperty] private bool _donebilir = true;
    [ObservableProperty] private bool _yanYatabilir;
    [ObservableProperty] private bool _ucUstuDikilebilir;
    [ObservableProperty] private LayerPatternMode _desen = LayerPatternMode.Otomatik;
    [ObservableProperty] private bool _kilitliIstif;

    #endregion

    #region Sonuç

    /// <summary>
    /// Gates saving and PDF export; false when the calculator reports the layout invalid, and then
    /// SonucHatasi carries its failure reason.
    /// </summary>
    [ObservableProperty] private bool _sonucGecerli;
    [ObservableProperty] private string? _sonucHatasi;
    [ObservableProperty] private int _katmanBasinaKoli;
    [ObservableProperty] private int _katmanSayisi;
    [ObservableProperty] private int _toplamKoli;
    /// <summary>
    /// Stays null unless KoliIciAdet is positive, because the total is derived as cases times units
    /// per case.
    /// </summary>
    [ObservableProperty] private decimal? _toplamAdet;
    [ObservableProperty] private decimal? _toplamBrutKg;
    [ObservableProperty] private decimal _toplamYukseklikCm;
    [ObservableProperty] private decimal _tabanDolulukYuzde;
    [ObservableProperty] private decimal _hacimDolulukYuzde;
    [ObservableProperty] private decimal _tasmaCm;
    [ObservableProperty] private string? _secilenDurus;
    [ObservableProperty] private string? _kullanilanDesen;
    [ObservableProperty] private ObservableCollection<string> _uyarilar = new();
    /// <summary>
    /// Alternative orientations from the last result; DurusuKullan receives one of these to switch
    /// the allowed orientation flags.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PalletLayoutCalculator.OrientationOption> _duruslar = new();

    /// <summary>
    /// Placements of every layer from the last valid result, whereas the two shape lists below hold
    /// only layer 1 and layer 2.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PalletLayoutCalculator.CartonPlacement> _koliler = Array.Empty<PalletLayoutCalculator.CartonPlacement>();
    [ObservableProperty] private List<BulkPreviewShape> _katman1Sekilleri = new();
    [ObservableProperty] private List<BulkPreviewShape> _katman2Sekilleri = new();
    /// <summary>
    /// Replaced on every valid calculation by the pallet size plus a margin on each side; see
    /// KrokiyiKur.
    /// </summary>
    [ObservableProperty] private double _krokiGenislik = 120;
    [ObservableProperty] private double _krokiYukseklik = 80;
    [ObservableProperty] private string _katman1Basligi = "1. katman";

    [ObservableProperty] private string? _katman2Basligi;
    /// <summary>
    /// Null means no single layer is selected; Hesapla clears it when the selected layer no longer
    /// exists.
    /// </summary>
    [ObservableProperty] private int? _gorunenKatman;
    [ObservableProperty] private bool _ikinciKatmanGoster;

    /// <summary>
    /// Set after saving, applying or exporting; YeniPlan clears it.
    /// </summary>
    [ObservableProperty] private string? _basariMesaji;

    /// <summary>Kaydedilmemiş değişiklik var mı (çıkış uyarısı için).</summary>
    [ObservableProperty] private bool _kirliMi;

    #endregion

    #region Yükleme

    /// <summary>
    /// Loads active pallet types with the default ones first and then by code, and auto-selects one
    /// only when nothing is selected yet, so a reload never replaces a user's choice. That
    /// selection runs OnSeciliPaletTipiChanged, which copies the type's dimensions and
    /// recalculates. IsDataInitialized is set even when the list is empty, but not when the query
    /// throws.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var tipler = await ctx.PalletTypes.AsNoTracking()
                .Where(t => t.IsActive)
                .OrderByDescending(t => t.IsDefault)
                .ThenBy(t => t.PalletTypeCode)
                .ToListAsync();

            PaletTipleri = new ObservableCollection<PalletType>(tipler);
            // For example, with types A, B (default) and C this selects B; with no default it
            // falls back to the first by ordering.
            if (SeciliPaletTipi == null && tipler.Count > 0)
                SeciliPaletTipi = tipler.FirstOrDefault(t => t.IsDefault) ?? tipler[0];

            // An empty type list is reported but still counts as initialized, so
            // InitializeForEditAsync will not retry loading.
            if (tipler.Count == 0)
                SetError("Hiç palet tipi tanımlı değil — Palet Tipleri sayfasından en az bir tip ekleyin.");

            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Palet tipleri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Kayıtlı bir planı düzenlemek üzere açar.</summary>
    public async Task InitializeForEditAsync(int planId)
    {
        // Types must be loaded first because the plan's PalletTypeId is matched against
        // PaletTipleri below.
        if (!IsDataInitialized)
            await InitializeAsync();

        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var plan = await ctx.PalletLoadPlans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == planId);
            if (plan == null)
            {
                SetError($"#{planId} — plan bulunamadı.");
                return;
            }

            // Raised before the bulk assignments so the property hooks do not each run a
            // recalculation; one explicit Hesapla follows at the end.
            _hesaplamayiBastir = true;
            PlanId = plan.Id;
            PlanKodu = plan.PlanCode;
            PlanAdi = plan.PlanName;
            Durum = plan.Status;
            Notlar = plan.Notes;

            // The product load selects the plan's stored package definition, which copies that
            // definition's values; the plan's own carton values are assigned afterwards so that
            // the saved values win.
            await UrunuYukleAsync(ctx, plan.ProductId, plan.PackageDefinitionId);
            KoliUzunlukCm = plan.CartonLengthCm;
            KoliGenislikCm = plan.CartonWidthCm;
            KoliYukseklikCm = plan.CartonHeightCm;
            KoliBrutKg = plan.CartonGrossWeightKg;
            KoliIciAdet = plan.UnitsPerCase;
            OlcuKaynagi = "Plandan geri yüklendi";

            // Selecting the type copies its dimensions, and the plan's stored pallet values
            // assigned below then overwrite them.
            SeciliPaletTipi = PaletTipleri.FirstOrDefault(t => t.Id == plan.PalletTypeId);
            // True when the plan's pallet type no longer exists or its dimensions differ, e.g. a
            // 120×80 type with a saved 120×100 plan; this keeps later type changes from
            // overwriting the saved size.
            OzelPaletOlcusu = SeciliPaletTipi == null
                              || SeciliPaletTipi.LengthCm != plan.PalletLengthCm
                              || SeciliPaletTipi.WidthCm != plan.PalletWidthCm;
            PaletUzunlukCm = plan.PalletLengthCm;
            PaletGenislikCm = plan.PalletWidthCm;
            PaletTablaCm = plan.PalletDeckHeightCm;
            PaletDaraKg = plan.PalletTareWeightKg;
            MaksToplamYukseklikCm = plan.MaxTotalHeightCm;
            MaksYukKg = plan.MaxLoadWeightKg;
            MaksKatman = plan.MaxLayers;
            TasmaToleransiCm = plan.OverhangToleranceCm;
            Donebilir = plan.AllowRotate90;
            YanYatabilir = plan.AllowLayOnSide;
            UcUstuDikilebilir = plan.AllowStandOnEnd;
            // Elle is not offered in DesenSecenekleri, so a stored Elle plan reopens as Otomatik.
            Desen = plan.PatternMode == LayerPatternMode.Elle ? LayerPatternMode.Otomatik : plan.PatternMode;
            KilitliIstif = plan.Interlock;
            _hesaplamayiBastir = false;

            // One recalculation with all values in place, then the dirty flag is cleared because
            // opening a plan is not an edit.
            Hesapla();
            KirliMi = false;
        }
        catch (Exception ex)
        {
            SetError("Plan açılamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region Komutlar

    /// <summary>
    /// Opens the product picker, takes only the first picked product and loads it with no preferred
    /// definition, so the default or first carton definition is chosen. A plan name is proposed
    /// only when none is entered. Tazele then marks the plan dirty and recalculates.
    /// </summary>
    [RelayCommand]
    private async Task UrunSecAsync()
    {
        var dialogVm = new ProductPickerDialogViewModel(_contextFactory, null);
        await dialogVm.InitializeAsync(null, false);
        var dialog = new CYRIVIA.Desktop.Views.Shared.ProductPickerDialog
        {
            DataContext = dialogVm,
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Returns without changes when the dialog is cancelled, reports no success, or nothing was
        // picked.
        if (dialog.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
            return;

        var secilen = dialogVm.PickedProducts[0].Product;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        await UrunuYukleAsync(ctx, secilen.Id, null);
        if (string.IsNullOrWhiteSpace(PlanAdi))
            PlanAdi = $"{UrunKodu} — {SeciliPaletTipi?.PalletTypeName ?? "Palet"}";
        Tazele();
    }

    /// <summary>
    /// Ürünü ve koli ambalaj tanımlarını yükler. Seçim SIRASI: (1) istenen tanım;
    /// (2) varsayılan tanım; (3) ilk tanım. Ölçüsü boş tanımlarda eski
    /// <c>ProductPackaging</c> koli kaydı (<c>Level=3</c>) kullanılır; hiç tanım
    /// yoksa <c>PackQuantity</c> ile aday değerler yazılır.
    /// </summary>
    private async Task UrunuYukleAsync(CyriviaDbContext ctx, int productId, int? tercihEdilenTanimId)
    {
        // When the product is missing, only an error is set and the previously loaded product
        // fields stay as they were.
        var urun = await ctx.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
        if (urun == null)
        {
            SetError("Ürün bulunamadı.");
            return;
        }
        UrunId = urun.Id;
        UrunKodu = urun.ProductCode;
        UrunAdi = urun.ProductName;

        // Null when the product's base unit row is not found.
        TemelBirimKodu = await ctx.Units.AsNoTracking()
            .Where(u => u.Id == urun.BaseUnitId)
            .Select(u => u.UnitCode)
            .FirstOrDefaultAsync();

        // Active, non-deleted definitions are read from the database, then filtered in memory to
        // top-level ones (no parent) whose unit code is "KOL", with the default first and then by
        // package code.
        var tanimlar = (await ctx.ProductPackageDefinitions.AsNoTracking()
                .Include(d => d.PackageTypeUnit)
                .Where(d => d.ProductId == productId && d.IsActive && !d.IsDeleted)
                .ToListAsync())
            .Where(d => d.PackageTypeUnit != null && d.PackageTypeUnit.UnitCode == "KOL"
                        && d.ParentPackageDefinitionId == null)
            .OrderByDescending(d => d.IsDefault)
            .ThenBy(d => d.PackageCode)
            .ToList();

        // The legacy case-level packaging with the largest length (a null length counts as 0)
        // serves as a fallback source for dimensions.
        var eskiKoli = await ctx.ProductPackagings.AsNoTracking()
            .Where(p => p.ProductId == productId && p.Level == PackagingLevel.Case && !p.IsDeleted)
            .OrderByDescending(p => p.Length ?? 0)
            .FirstOrDefaultAsync();

        // Each dimension falls back separately: the definition's value unless it is null,
        // otherwise the legacy value if positive, otherwise null. For example, Length null with
        // legacy Length 40 gives 40. The source label depends only on length, and gross weight
        // falls back to the product's.
        KoliTanimlari = new ObservableCollection<KoliTanimSecenegi>(
            tanimlar.Select(d => new KoliTanimSecenegi
            {
                Id = d.Id,
                Ad = d.PackageName,
                Kod = d.PackageCode,
                Varsayilan = d.IsDefault,
                UzunlukCm = d.Length ?? (eskiKoli is { Length: > 0 } ? eskiKoli.Length : null),
                GenislikCm = d.Width ?? (eskiKoli is { Width: > 0 } ? eskiKoli.Width : null),
                YukseklikCm = d.Height ?? (eskiKoli is { Height: > 0 } ? eskiKoli.Height : null),
                BrutKg = d.GrossWeight ?? urun.GrossWeight,
                KoliIciAdet = d.TotalBaseQuantity,
                OlcuKaynagi = d.Length is > 0 ? "Ambalaj tanımından"
                    : eskiKoli is { Length: > 0 } ? "Eski ambalaj kaydından"
                    : "Ölçü girili değil — elle girin",
            }));

        // Preference order is the requested id, then the default, then the first; an unknown
        // requested id falls through. Null when the list is empty, and the selection hook ignores
        // null, so the block below fills the fields instead.
        var secili = KoliTanimlari.FirstOrDefault(s => s.Id == tercihEdilenTanimId)
                     ?? KoliTanimlari.FirstOrDefault(s => s.Varsayilan)
                     ?? KoliTanimlari.FirstOrDefault();
        SeciliKoliTanimi = secili;

        // Ambalaj tanımı yoksa ürün kartındaki PackQuantity ile aday — kesin değil.
        if (KoliTanimlari.Count == 0)
        {
            // Only an int PackQuantity is taken as the units per case; missing legacy dimensions
            // become 0, which marks them as unknown.
            KoliIciAdet = urun.PackQuantity is int pq ? pq : null;
            KoliBrutKg = urun.GrossWeight;
            KoliUzunlukCm = eskiKoli?.Length ?? 0;
            KoliGenislikCm = eskiKoli?.Width ?? 0;
            KoliYukseklikCm = eskiKoli?.Height ?? 0;
            OlcuKaynagi = eskiKoli is { Length: > 0 } ? "Eski ambalaj kaydından" : "Ölçü girili değil — elle girin";
        }
    }

    /// <summary>
    /// Girdi değişince planı "kirli" işaretler ve yerleşimi yeniden hesaplar
    /// (bastırılmışsa hiçbir şey yapmaz).
    /// </summary>
    private void Tazele()
    {
        // While suppressed, nothing is marked dirty or recalculated; every suppressing caller
        // calls Tazele or Hesapla itself after clearing the flag.
        if (_hesaplamayiBastir) return;
        KirliMi = true;
        Hesapla();
    }

    /// <summary>
    /// Does not touch KirliMi, so it can run after loads without marking the plan dirty. It builds
    /// carton, pallet and constraint inputs from the current properties, computes the layout and
    /// publishes either the figures or zeroed values.
    /// </summary>
    [RelayCommand]
    private void Hesapla()
    {
        var koli = new PalletLayoutCalculator.CartonSize
        {
            LengthCm = KoliUzunlukCm,
            WidthCm = KoliGenislikCm,
            HeightCm = KoliYukseklikCm,
            GrossWeightKg = KoliBrutKg
        };
        var palet = new PalletLayoutCalculator.PalletSize
        {
            LengthCm = PaletUzunlukCm,
            WidthCm = PaletGenislikCm,
            DeckHeightCm = PaletTablaCm,
            TareWeightKg = PaletDaraKg,
            MaxLoadWeightKg = MaksYukKg
        };
        var kisit = new PalletLayoutCalculator.LayoutConstraints
        {
            AllowRotate90 = Donebilir,
            AllowLayOnSide = YanYatabilir,
            AllowStandOnEnd = UcUstuDikilebilir,
            OverhangToleranceCm = TasmaToleransiCm,
            MaxTotalHeightCm = MaksToplamYukseklikCm,
            MaxLoadWeightKg = MaksYukKg,
            MaxLayers = MaksKatman,
            Pattern = Desen,
            Interlock = KilitliIstif
        };

        var sonuc = PalletLayoutCalculator.Compute(koli, palet, kisit);
        _sonSonuc = sonuc;
        // Alternatives and warnings are published even for an invalid result, so the user can
        // still pick another orientation or read why the layout failed.
        Duruslar = new ObservableCollection<PalletLayoutCalculator.OrientationOption>(sonuc.Alternatives);
        Uyarilar = new ObservableCollection<string>(sonuc.Warnings);

        SonucGecerli = sonuc.IsValid;
        SonucHatasi = sonuc.FailureReason;

        if (!sonuc.IsValid)
        {
            // Every figure and shape is reset on failure so that stale numbers from a previous
            // valid layout are not shown or exported.
            KatmanBasinaKoli = 0;
            KatmanSayisi = 0;
            ToplamKoli = 0;
            ToplamAdet = null;
            ToplamBrutKg = null;
            ToplamYukseklikCm = 0m;
            TabanDolulukYuzde = 0m;
            HacimDolulukYuzde = 0m;
            TasmaCm = 0m;
            SecilenDurus = null;
            KullanilanDesen = null;
            Koliler = Array.Empty<PalletLayoutCalculator.CartonPlacement>();
            Katman1Sekilleri = new List<BulkPreviewShape>();
            Katman2Sekilleri = new List<BulkPreviewShape>();
            IkinciKatmanGoster = false;
            return;
        }

        KatmanBasinaKoli = sonuc.CasesPerLayer;
        KatmanSayisi = sonuc.LayerCount;
        ToplamKoli = sonuc.TotalCases;
        // For example, 40 cases with 12 units per case gives 480; a null or zero units per case
        // gives null.
        ToplamAdet = KoliIciAdet is > 0 ? sonuc.TotalCases * KoliIciAdet : null;
        ToplamBrutKg = sonuc.TotalGrossWeightKg;
        ToplamYukseklikCm = sonuc.TotalHeightCm;
        TabanDolulukYuzde = sonuc.FootprintUtilizationPct;
        HacimDolulukYuzde = sonuc.VolumeUtilizationPct;
        TasmaCm = sonuc.OverhangUsedCm;
        // The label is looked up among the alternatives with the chosen orientation; it is null if
        // none matches.
        SecilenDurus = sonuc.Alternatives.FirstOrDefault(a => a.Orientation == sonuc.Orientation)?.Label;
        KullanilanDesen = DesenAdi(sonuc.PatternUsed);
        Koliler = sonuc.Placements;
        // For example, layer 6 selected while the new result has 5 layers resets the selection to
        // null.
        if (GorunenKatman is { } g && (g < 1 || g > sonuc.LayerCount))
            GorunenKatman = null;

        KrokiyiKur(sonuc);
        KatmanBasliklariniTazele();
    }

    /// <summary>
    /// Converts a chosen orientation into the two orientation flags, leaving rotation as it is.
    /// Options with no cases are ignored, and an orientation value not listed keeps the flags
    /// unchanged. Suppression makes the two flag changes cost a single recalculation through
    /// Tazele, which also marks the plan dirty.
    /// </summary>
    [RelayCommand]
    private void DurusuKullan(PalletLayoutCalculator.OrientationOption? durus)
    {
        if (durus == null || durus.TotalCases <= 0) return;
        _hesaplamayiBastir = true;
        switch (durus.Orientation)
        {
            case PalletLayoutCalculator.CartonOrientation.Normal:
                YanYatabilir = false;
                UcUstuDikilebilir = false;
                break;
            case PalletLayoutCalculator.CartonOrientation.YanYatik:
                YanYatabilir = true;
                UcUstuDikilebilir = false;
                break;
            case PalletLayoutCalculator.CartonOrientation.UcUstu:
                YanYatabilir = false;
                UcUstuDikilebilir = true;
                break;
        }
        _hesaplamayiBastir = false;
        Tazele();
    }
    /// <summary>
    /// Any value not listed, including Otomatik, is shown as "Otomatik".
    /// </summary>
    private static string DesenAdi(LayerPatternMode desen) => desen switch
    {
        LayerPatternMode.Blok => "Blok (kolon)",
        LayerPatternMode.KarmaSira => "Karma sıra",
        LayerPatternMode.DortBlok => "Dört blok",
        LayerPatternMode.Firildak => "Fırıldak",
        LayerPatternMode.Elle => "Elle düzenlenmiş",
        _ => "Otomatik"
    };

    /// <summary>
    /// 2D kroki boyutlarını ve katman şekillerini kurar; paletin çevresinde
    /// taşma toleransı kadar (en az 2 cm) pay bırakılır.
    /// </summary>
    private void KrokiyiKur(PalletLayoutCalculator.LayoutResult sonuc)
    {
        // For example, tolerance 0 gives a 2 cm margin, so a 120×80 pallet yields a 124×84 sketch;
        // tolerance 5 gives 5 cm and 130×90.
        var pay = (double)Math.Max(TasmaToleransiCm, 2m);
        KrokiGenislik = (double)PaletUzunlukCm + 2 * pay;
        KrokiYukseklik = (double)PaletGenislikCm + 2 * pay;

        Katman1Sekilleri = KatmanSekilleri(sonuc, 1, pay);
        // A second sketch is drawn only for interlocked stacking with more than one layer, and the
        // headings then label layer 1 as odd layers and layer 2 as even layers.
        IkinciKatmanGoster = KilitliIstif && sonuc.LayerCount > 1;
        Katman2Sekilleri = IkinciKatmanGoster ? KatmanSekilleri(sonuc, 2, pay) : new List<BulkPreviewShape>();
    }

    private List<BulkPreviewShape> KatmanSekilleri(PalletLayoutCalculator.LayoutResult sonuc, int katman, double pay)
    {
        var sekiller = new List<BulkPreviewShape>();
        // The pallet outline is added first, at the margin offset, so the cartons added afterwards
        // sit on top of it.
        sekiller.Add(new BulkPreviewShape
        {
            X = pay, Y = pay, W = (double)PaletUzunlukCm, H = (double)PaletGenislikCm,
            Fill = "#F1F5F9", Stroke = "#94A3B8", StrokeThickness = new System.Windows.Thickness(1.5)
        });

        // Cartons of the requested layer in sequence order, shifted by the margin; their label is
        // the sequence number. Font size is 40 percent of footprint B clamped to 6..14, e.g. 30 cm
        // gives 12, 50 cm gives 14 and 10 cm gives 6.
        foreach (var k in sonuc.Placements.Where(k => k.Layer == katman).OrderBy(k => k.Sequence))
        {
            sekiller.Add(new BulkPreviewShape
            {
                X = (double)k.X + pay,
                Y = (double)k.Y + pay,
                W = (double)k.FootprintACm,
                H = (double)k.FootprintBCm,
                // Döndürülmüş koliler ayrı renkle gösterilir.
                Fill = k.Rotated ? "#FCD34D" : "#93C5FD",
                Stroke = "#1E293B",
                StrokeThickness = new System.Windows.Thickness(1),
                Label = k.Sequence.ToString(),
                FontSize = Math.Max(6, Math.Min((double)k.FootprintBCm * 0.4, 14)),
                TextColor = "#0F172A"
            });
        }
        return sekiller;
    }

    private void KatmanBasliklariniTazele()
    {
        // With interlock, layer 1 stands for the odd layers; without it, the heading reports the
        // per-layer count of the single pattern.
        Katman1Basligi = KilitliIstif ? "Tek katmanlar (1, 3, 5…)" : $"Katman deseni — {KatmanBasinaKoli} koli";
        Katman2Basligi = IkinciKatmanGoster ? "Çift katmanlar (2, 4, 6…)" : null;
    }

    /// <summary>
    /// Planı taslak olarak kaydeder (yeni planda kod üretir). Kaydetme düğmesi,
    /// birim dönüşümü ve kaydederek çıkış akışı tarafından kullanılır.
    /// </summary>
    [RelayCommand]
    private async Task TaslakKaydetAsync()
    {
        // Checks run in order: product, pallet type, then a valid computed result, because the
        // saved figures come from _sonSonuc.
        if (UrunId == null) { SetError("Önce ürün seçin."); return; }
        if (SeciliPaletTipi == null) { SetError("Önce palet tipi seçin."); return; }
        if (!SonucGecerli || _sonSonuc == null)
        {
            SetError(SonucHatasi ?? "Yerleşim hesaplanamadı — plan kaydedilemez.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            CYRIVIA.Domain.Entities.MDM.PalletLoadPlan? plan = null;
            // When PlanId is set but its row no longer exists, plan stays null and a new row with
            // a new code is inserted.
            if (PlanId != null)
                plan = await ctx.PalletLoadPlans.FirstOrDefaultAsync(p => p.Id == PlanId.Value);

            // Captured before the new row is created so the success message can tell an insert
            // from an update.
            var yeni = plan == null;
            if (plan == null)
            {
                plan = new CYRIVIA.Domain.Entities.MDM.PalletLoadPlan
                {
                    PlanCode = await YeniPlanKoduAsync(ctx),
                    CreatedDate = DateTime.UtcNow,
                    Status = PalletLoadPlanStatus.Taslak,
                };
                ctx.PalletLoadPlans.Add(plan);
            }
            else
            {
                plan.ModifiedDate = DateTime.UtcNow;
            }

            // An empty name falls back to product code plus pallet type name; otherwise the
            // trimmed name is stored.
            plan.PlanName = string.IsNullOrWhiteSpace(PlanAdi)
                ? $"{UrunKodu} — {SeciliPaletTipi.PalletTypeName}"
                : PlanAdi.Trim();
            plan.Notes = Notlar;
            plan.ProductId = UrunId.Value;
            plan.PackageDefinitionId = SeciliKoliTanimi?.Id;
            plan.PalletTypeId = SeciliPaletTipi.Id;
            plan.CartonLengthCm = KoliUzunlukCm;
            plan.CartonWidthCm = KoliGenislikCm;
            plan.CartonHeightCm = KoliYukseklikCm;
            plan.CartonGrossWeightKg = KoliBrutKg;
            plan.UnitsPerCase = KoliIciAdet;
            plan.PalletLengthCm = PaletUzunlukCm;
            plan.PalletWidthCm = PaletGenislikCm;
            plan.PalletDeckHeightCm = PaletTablaCm;
            plan.PalletTareWeightKg = PaletDaraKg;
            plan.MaxTotalHeightCm = MaksToplamYukseklikCm;
            plan.MaxLoadWeightKg = MaksYukKg;
            plan.MaxLayers = MaksKatman;
            plan.OverhangToleranceCm = TasmaToleransiCm;
            plan.AllowRotate90 = Donebilir;
            plan.AllowLayOnSide = YanYatabilir;
            plan.AllowStandOnEnd = UcUstuDikilebilir;
            plan.PatternMode = Desen;
            plan.Interlock = KilitliIstif;
            // Result figures come from the stored calculator result rather than the displayed
            // properties, except the total base quantity, which exists only as ToplamAdet.
            plan.CasesPerLayer = _sonSonuc.CasesPerLayer;
            plan.LayerCount = _sonSonuc.LayerCount;
            plan.TotalCases = _sonSonuc.TotalCases;
            plan.TotalBaseQuantity = ToplamAdet;
            plan.TotalGrossWeightKg = _sonSonuc.TotalGrossWeightKg;
            plan.TotalHeightCm = _sonSonuc.TotalHeightCm;
            // The orientation enum is stored as its numeric value.
            plan.Orientation = (short)_sonSonuc.Orientation;
            plan.FootprintUtilizationPct = _sonSonuc.FootprintUtilizationPct;
            plan.VolumeUtilizationPct = _sonSonuc.VolumeUtilizationPct;
            plan.OverhangLengthCm = _sonSonuc.OverhangLengthCm;
            plan.OverhangWidthCm = _sonSonuc.OverhangWidthCm;
            plan.WeightUnknown = _sonSonuc.WeightUnknown;
            plan.WeightIsBinding = _sonSonuc.WeightIsBinding;
            // Placement geometry is stored as JSON so the layout itself is saved along with the
            // summary figures.
            plan.LayoutJson = YerlesimiSerilestir(_sonSonuc);

            // After this call a new plan has its Id, which is copied back below so the next save
            // updates the same row.
            await ctx.SaveChangesAsync();

            PlanId = plan.Id;
            PlanKodu = plan.PlanCode;
            PlanAdi = plan.PlanName;
            Durum = plan.Status;
            KirliMi = false;

            // Koli ölçüsünü ambalaj tanımına geri yazma: plan kaydından ayrı bir işlem.
            if (OlcuyuKartaYaz && SeciliKoliTanimi != null)
            {
                // The write-back runs only after the plan is committed, through the apply service.
                // A failure there leaves the plan saved but sets an error, which also keeps
                // LeaveWithSave from leaving the page.
                var sonuc = await _applyService.KoliOlculeriniYazAsync(
                    SeciliKoliTanimi.Id, KoliUzunlukCm, KoliGenislikCm, KoliYukseklikCm,
                    KoliBrutKg, KullaniciId);
                if (!sonuc.IsSuccess)
                    SetError($"Plan kaydedildi ancak koli ölçüsü ürün kartına yazılamadı: {sonuc.ErrorMessage}");
                else
                    OlcuKaynagi = "Ambalaj tanımına yazıldı";
            }

            BasariMesaji = yeni ? $"{plan.PlanCode} taslak olarak kaydedildi." : $"{plan.PlanCode} güncellendi.";
        }
        catch (Exception ex)
        {
            SetError($"Plan kaydedilemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Finds the highest existing code with the current local year's prefix, including rows hidden
    /// by query filters, and adds one. The four-digit padding makes text order match numeric order
    /// up to 9999. For example, a last code ending in -0041 gives -0042. When there is no earlier
    /// code or its suffix does not parse, numbering starts at 0001.
    /// </summary>
    private static async Task<string> YeniPlanKoduAsync(CyriviaDbContext ctx)
    {
        var yil = DateTime.Now.Year;
        var onek = $"PLP-{yil}-";
        var son = await ctx.PalletLoadPlans.IgnoreQueryFilters()
            .Where(p => p.PlanCode.StartsWith(onek))
            .OrderByDescending(p => p.PlanCode)
            .Select(p => p.PlanCode)
            .FirstOrDefaultAsync();

        var sira = 1;
        if (son != null && int.TryParse(son.Substring(onek.Length), out var n))
            sira = n + 1;
        return $"{onek}{sira:D4}";
    }

    /// <summary>
    /// Only the placement's geometry, layer, sequence and rotation fields are serialized, as an
    /// array of anonymous objects.
    /// </summary>
    private static string YerlesimiSerilestir(PalletLayoutCalculator.LayoutResult sonuc)
        => JsonSerializer.Serialize(sonuc.Placements.Select(k => new
        {
            k.X, k.Y, k.Z, k.FootprintACm, k.FootprintBCm, k.HeightCm, k.Layer, k.Sequence, k.Rotated
        }));

    /// <summary>
    /// Onay diyaloğunu özel düğme metinleriyle gösterir; onaylanırsa true döner.
    /// </summary>
    private static bool Onayla(string mesaj, string baslik, string ayrinti, string onayMetni, string iptalMetni)
    {
        // The custom button texts are applied only when the dialog's DataContext is a
        // ConfirmDialogViewModel; otherwise the dialog keeps its own texts.
        var dialog = new CYRIVIA.Desktop.Views.Dialogs.ConfirmDialog(mesaj, baslik, false, ayrinti)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (dialog.DataContext is CYRIVIA.Desktop.ViewModels.Dialogs.ConfirmDialogViewModel vm)
        {
            vm.ConfirmButtonText = onayMetni;
            vm.CancelButtonText = iptalMetni;
        }
        return dialog.ShowDialog() == true;
    }

    /// <summary>Kayıtlı plandan palet ambalaj tanımı ve birim dönüşümleri üretir.</summary>
    [RelayCommand]
    private async Task BirimDonusumuOlusturAsync()
    {
        // Checked before any save, so a user without edit rights cannot trigger even the
        // preliminary save here.
        if (!CanUserEdit)
        {
            SetError("Ürün ana verisini değiştirme yetkiniz yok.");
            return;
        }

        // Uygulama kayıtlı plan üzerinden çalışır — kaydedilmemiş değişiklik
        // varsa önce kaydedilir.
        if (KirliMi || PlanId == null)
        {
            // TaslakKaydetAsync leaves PlanId null or KirliMi true when it fails validation or
            // throws, so either condition means the plan is not safely stored and the command
            // stops.
            await TaslakKaydetAsync();
            if (PlanId == null || KirliMi) return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // The preview decides whether the plan can be applied and lists the conversions;
            // nothing is written until UygulaAsync below.
            var onizleme = await _applyService.OnizleAsync(PlanId!.Value);
            if (!onizleme.IsSuccess || onizleme.Data == null)
            {
                SetError(onizleme.ErrorMessage ?? "Önizleme alınamadı.");
                return;
            }
            var oz = onizleme.Data;
            if (!oz.Uygulanabilir)
            {
                SetError(oz.Engel ?? "Bu plandan birim dönüşümü üretilemiyor.");
                return;
            }

            // Önce özet gösterilir, sonra açık onay alınır.
            var ozet = new System.Text.StringBuilder();
            // The summary tells whether a new pallet definition will be created or an existing one
            // overwritten, and names the parent carton definition with its base quantity.
            ozet.AppendLine(oz.YeniTanim ? $"YENİ ambalaj tanımı açılacak: {oz.PaletTanimAdi}" : $"Mevcut ambalaj tanımı GÜNCELLENECEK: {oz.PaletTanimAdi}");
            ozet.Append($"Üst ambalaj: {oz.KoliTanimAdi} " +
                        $"(koli içi {oz.KoliIciTemelBirim:0.###} {oz.TemelBirimKodu})");

            var detay = new System.Text.StringBuilder();
            detay.AppendLine("Yazılacak birim dönüşümleri:");
            foreach (var d in oz.YazilacakDonusumler)
                detay.AppendLine($"   • {d}");
            if (oz.Uyarilar.Count > 0)
            {
                detay.AppendLine();
                detay.AppendLine("DİKKAT:");
                foreach (var u in oz.Uyarilar)
                    detay.AppendLine($"   • {u}");
            }

            // Declining here aborts the whole command without writing anything.
            var onay = Onayla(
                $"{oz.ProductCode} — {oz.ProductName}\n\n{ozet}",
                "Birim Dönüşümü Oluştur",
                detay.ToString(),
                "Oluştur",
                "Vazgeç");
            if (!onay) return;

            // Üründe varsayılan palet tanımı varsa devri ayrıca sorulur.
            bool varsayilaniDevret = true;
            // This second dialog asks only when a default pallet definition already exists. Its
            // cancel button means "do not transfer", not abort: the apply still runs with
            // varsayilaniDevret false.
            if (oz.VarsayilanCakismasi != null)
            {
                varsayilaniDevret = Onayla(
                    $"Üründe varsayılan palet tanımı zaten var: \"{oz.VarsayilanCakismasi}\".",
                    "Varsayılan Palet Tanımı",
                    "DEVRET → Koli↔Palet dönüşümü ve ürün kartındaki \"palet başına koli\" bu plana göre yazılır.\n" +
                    "DEVRETME → yalnız Adet↔Palet dönüşümü yazılır, Koli↔Palet DEĞİŞMEZ.",
                    "Devret",
                    "Devretme");
            }

            // UygulaAsync works from the saved plan row by id, which is why unsaved edits are
            // saved first above.
            var sonuc = await _applyService.UygulaAsync(PlanId!.Value, varsayilaniDevret, KullaniciId);
            if (!sonuc.IsSuccess || sonuc.Data == null)
            {
                SetError(sonuc.ErrorMessage ?? "Birim dönüşümü oluşturulamadı.");
                return;
            }

            // The status is updated locally from the successful result without reloading the plan.
            Durum = PalletLoadPlanStatus.Uygulandi;
            BasariMesaji = "Birim dönüşümleri oluşturuldu: " + string.Join(" · ", sonuc.Data.YazilanDonusumler);
            // Warnings are shown through the error channel, after the success message has already
            // been set.
            if (sonuc.Data.Uyarilar.Count > 0)
                SetError(string.Join("  ", sonuc.Data.Uyarilar));
        }
        catch (Exception ex)
        {
            SetError($"Birim dönüşümü oluşturulamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// PDF talimatına eklenecek 3B anlık görüntüyü sağlar; atanmamışsa görüntü eklenmez.
    /// </summary>
    public Func<byte[]>? AnlikGoruntuSaglayici { get; set; }

    /// <summary>
    /// Exports from the current computed result, so a plan that has never been saved can be
    /// exported too; its code is then printed as "(kaydedilmedi)" and the file name uses the
    /// product code.
    /// </summary>
    [RelayCommand]
    private void Pdf()
    {
        if (!SonucGecerli || _sonSonuc == null)
        {
            SetError("Önce geçerli bir yerleşim hesaplayın.");
            return;
        }

        try
        {
            var dosya = CYRIVIA.Desktop.Helpers.ExportHelper.ShowSaveFileDialog(
                $"PaletTalimati_{(string.IsNullOrWhiteSpace(PlanKodu) ? UrunKodu : PlanKodu)}_{DateTime.Now:yyyyMMdd}.pdf",
                "PDF Dosyası|*.pdf");
            // A null path means the save dialog was cancelled.
            if (dosya == null) return;

            // Figures come from the displayed result properties, while the layer boxes come from
            // _sonSonuc; both are set by the same Hesapla call.
            var v = new PaletYuklemeTalimatiVerisi
            {
                PlanKodu = string.IsNullOrWhiteSpace(PlanKodu) ? "(kaydedilmedi)" : PlanKodu,
                PlanAdi = PlanAdi,
                Durum = Durum.GetDescription(),
                UrunKodu = UrunKodu ?? "",
                UrunAdi = UrunAdi ?? "",
                KoliTanimAdi = SeciliKoliTanimi?.Ad,
                TemelBirimKodu = TemelBirimKodu ?? "",
                KoliUzunlukCm = KoliUzunlukCm,
                KoliGenislikCm = KoliGenislikCm,
                KoliYukseklikCm = KoliYukseklikCm,
                KoliBrutKg = KoliBrutKg,
                KoliIciAdet = KoliIciAdet,
                PaletTipi = SeciliPaletTipi?.PalletTypeName ?? "Palet",
                PaletUzunlukCm = PaletUzunlukCm,
                PaletGenislikCm = PaletGenislikCm,
                KatmanBasinaKoli = KatmanBasinaKoli,
                KatmanSayisi = KatmanSayisi,
                ToplamKoli = ToplamKoli,
                ToplamAdet = ToplamAdet,
                ToplamBrutKg = ToplamBrutKg,
                ToplamYukseklikCm = ToplamYukseklikCm,
                TabanDolulukYuzde = TabanDolulukYuzde,
                TasmaCm = TasmaCm,
                Durus = SecilenDurus,
                Desen = KullanilanDesen,
                KilitliIstif = KilitliIstif,
                Katman1 = KatmanKutulari(1),
                Katman2 = KilitliIstif ? KatmanKutulari(2) : Array.Empty<PaletKoliKutusu>(),
                Uyarilar = Uyarilar.ToList(),
                Goruntu3D = AnlikGoruntuSaglayici?.Invoke(),
                HazirlayanKullanici = _auth?.CurrentUser?.FullName ?? _auth?.CurrentUser?.Username,
                Tarih = DateTime.Now
            };

            // The PDF is written to the chosen path and then opened with the shell's default
            // handler; any failure along the way is reported as an error.
            var bytes = new PalletLoadPlanPdfService().Generate(v);
            File.WriteAllBytes(dosya, bytes);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dosya) { UseShellExecute = true });

            BasariMesaji = "Yükleme talimatı oluşturuldu.";
        }
        catch (Exception ex)
        {
            SetError($"PDF oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns an empty list when no result exists; boxes follow sequence order like the on-screen
    /// sketch.
    /// </summary>
    private List<PaletKoliKutusu> KatmanKutulari(int katman)
        => (_sonSonuc?.Placements ?? Array.Empty<PalletLayoutCalculator.CartonPlacement>())
            .Where(k => k.Layer == katman)
            .OrderBy(k => k.Sequence)
            .Select(k => new PaletKoliKutusu
            {
                X = k.X,
                Y = k.Y,
                EnCm = k.FootprintACm,
                BoyCm = k.FootprintBCm,
                Katman = k.Layer,
                Sira = k.Sequence,
                Dondurulmus = k.Rotated
            })
            .ToList();

    /// <summary>
    /// Clears plan metadata and carton data, but keeps the selected pallet type, pallet dimensions
    /// and all constraints for the next plan. It then recalculates once and clears the dirty flag,
    /// success message and error. Clearing SeciliKoliTanimi does not trigger copying, because its
    /// hook ignores null.
    /// </summary>
    [RelayCommand]
    private void YeniPlan()
    {
        _hesaplamayiBastir = true;
        PlanId = null;
        PlanKodu = string.Empty;
        PlanAdi = string.Empty;
        Notlar = null;
        Durum = PalletLoadPlanStatus.Taslak;

        UrunId = null;
        UrunKodu = null;
        UrunAdi = null;
        KoliTanimlari = new ObservableCollection<KoliTanimSecenegi>();
        SeciliKoliTanimi = null;
        KoliUzunlukCm = 0m;
        KoliGenislikCm = 0m;
        KoliYukseklikCm = 0m;
        KoliBrutKg = null;
        KoliIciAdet = null;
        OlcuKaynagi = null;
        GorunenKatman = null;

        _hesaplamayiBastir = false;
        Hesapla();
        KirliMi = false;
        BasariMesaji = null;
        ClearError();
    }

    #endregion

    /// <summary>Çıkış onaylanınca çalıştırılacak gezinti eylemi.</summary>
    private Action? _cikisEylemi;

    /// <summary>
    /// Bound to the leave confirmation prompt; each of the three leave commands closes it.
    /// </summary>
    [ObservableProperty] private bool _isLeaveConfirmOpen;

    /// <summary>Sayfadan ayrılmadan önce çağrılır; çıkış onay penceresini açar.</summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        // The stored action runs only from LeaveWithSave or LeaveWithoutSave; CancelLeave discards
        // it.
        _cikisEylemi = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    /// <summary>Planı kaydeder; kayıt hatasızsa sayfadan ayrılır.</summary>
    [RelayCommand]
    private async Task LeaveWithSave()
    {
        // HasError is true after any failed save path, including a failed dimension write-back on
        // an otherwise saved plan. In that case the prompt closes and the page stays, and the
        // stored action is kept for a later attempt.
        await TaslakKaydetAsync();
        if (HasError)
        {
            IsLeaveConfirmOpen = false;
            return;
        }
        IsLeaveConfirmOpen = false;
        _cikisEylemi?.Invoke();
        _cikisEylemi = null;
    }

    /// <summary>Değişiklikleri atıp sayfadan ayrılır.</summary>
    [RelayCommand]
    private void LeaveWithoutSave()
    {
        // Changes are discarded only by clearing the dirty flag; the fields are not reloaded
        // before navigating away.
        IsLeaveConfirmOpen = false;
        KirliMi = false;
        _cikisEylemi?.Invoke();
        _cikisEylemi = null;
    }

    [RelayCommand]
    private void CancelLeave()
    {
        // Dropping the action makes a later leave command do nothing until RequestLeave is called
        // again.
        IsLeaveConfirmOpen = false;
        _cikisEylemi = null;
    }

    /// <summary>
    /// Copies a definition's values into the carton fields. Dimensions are taken only when all
    /// three are positive; e.g. 40×30×0 sets all three to 0 instead of keeping the previous
    /// carton's size. A null selection is ignored, and the copy is followed by one recalculation
    /// through Tazele.
    /// </summary>
    partial void OnSeciliKoliTanimiChanged(KoliTanimSecenegi? value)
    {
        if (value == null) return;
        _hesaplamayiBastir = true;
        KoliIciAdet = value.KoliIciAdet;
        if (value.UzunlukCm is > 0 && value.GenislikCm is > 0 && value.YukseklikCm is > 0)
        {
            KoliUzunlukCm = value.UzunlukCm.Value;
            KoliGenislikCm = value.GenislikCm.Value;
            KoliYukseklikCm = value.YukseklikCm.Value;
            OlcuKaynagi = value.OlcuKaynagi;
        }
        else
        {
            // Önceki tanımdan kalan ölçü sessizce taşınmaz — operatör boş ölçüyü görür.
            KoliUzunlukCm = 0m;
            KoliGenislikCm = 0m;
            KoliYukseklikCm = 0m;
            OlcuKaynagi = "Ölçü girili değil — elle girin";
        }
        KoliBrutKg = value.BrutKg;
        _hesaplamayiBastir = false;
        Tazele();
    }

    /// <summary>
    /// Every carton input marks the plan dirty and recalculates unless suppressed.
    /// </summary>
    partial void OnKoliIciAdetChanged(decimal? value) => Tazele();
    partial void OnKoliUzunlukCmChanged(decimal value) => Tazele();
    partial void OnKoliGenislikCmChanged(decimal value) => Tazele();
    partial void OnKoliYukseklikCmChanged(decimal value) => Tazele();
    partial void OnKoliBrutKgChanged(decimal? value) => Tazele();

    /// <summary>
    /// Ignored when custom dimensions are checked. MaksToplamYukseklikCm is replaced only when the
    /// type's default is positive, e.g. a type with no default keeps the previous 180; the overhang
    /// tolerance is always replaced.
    /// </summary>
    partial void OnSeciliPaletTipiChanged(PalletType? value)
    {
        if (value == null || OzelPaletOlcusu) return;
        _hesaplamayiBastir = true;
        PaletUzunlukCm = value.LengthCm;
        PaletGenislikCm = value.WidthCm;
        PaletTablaCm = value.DeckHeightCm;
        PaletDaraKg = value.TareWeightKg;
        MaksYukKg = value.MaxLoadWeightKg;
        if (value.DefaultMaxTotalHeightCm is > 0)
            MaksToplamYukseklikCm = value.DefaultMaxTotalHeightCm.Value;
        TasmaToleransiCm = value.DefaultOverhangToleranceCm;
        _hesaplamayiBastir = false;
        Tazele();
    }

    /// <summary>
    /// Unchecking re-applies the selected type's values; checking leaves the current values in
    /// place as the starting point for manual entry.
    /// </summary>
    partial void OnOzelPaletOlcusuChanged(bool value)
    {
        if (!value && SeciliPaletTipi != null)
            OnSeciliPaletTipiChanged(SeciliPaletTipi);
    }

    /// <summary>
    /// Every pallet and constraint input marks the plan dirty and recalculates unless suppressed.
    /// </summary>
    partial void OnPaletUzunlukCmChanged(decimal value) => Tazele();
    partial void OnPaletGenislikCmChanged(decimal value) => Tazele();
    partial void OnPaletTablaCmChanged(decimal value) => Tazele();
    partial void OnPaletDaraKgChanged(decimal value) => Tazele();
    partial void OnMaksToplamYukseklikCmChanged(decimal value) => Tazele();
    partial void OnMaksYukKgChanged(decimal? value) => Tazele();
    partial void OnMaksKatmanChanged(int? value) => Tazele();
    partial void OnTasmaToleransiCmChanged(decimal value) => Tazele();
    partial void OnDonebilirChanged(bool value) => Tazele();
    partial void OnYanYatabilirChanged(bool value) => Tazele();
    partial void OnUcUstuDikilebilirChanged(bool value) => Tazele();
    partial void OnDesenChanged(LayerPatternMode value) => Tazele();
    partial void OnKilitliIstifChanged(bool value) => Tazele();
    /// <summary>
    /// TabanDolulukEtiketi is computed, so its change must be raised by hand whenever the
    /// percentage changes.
    /// </summary>
    partial void OnTabanDolulukYuzdeChanged(decimal value) => OnPropertyChanged(nameof(TabanDolulukEtiketi));
    /// <summary>
    /// Only the headings are refreshed; the layout is not recalculated when the visible layer
    /// changes.
    /// </summary>
    partial void OnGorunenKatmanChanged(int? value) => KatmanBasliklariniTazele();
}
