/*
 * Lists the production and packaging orders planned for a chosen day, filters them by shift, and
 * shows how many critical control point (CCP) parameters of in-progress production orders are
 * overdue for measurement. LoadDataAsync opens a context, loads the active shifts once, and then
 * calls YenileAsync to build the order rows and their overdue counts. Selecting an order runs
 * DetayYukleAsync, which fills the step, CCP status and recent measurement lists. RecordCcpAsync
 * checks a value against the selected CCP's limits, saves it, and reloads. Date or shift changes
 * and a 60-second dispatcher timer also trigger LoadDataAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Vardiya karesindeki bir üretim/paketleme emri satırı.</summary>
public class VardiyaEmirVM
{
    /// <summary>
    /// Selection is restored after a reload by matching RefType together with Id, because the two
    /// order tables can hold the same Id.
    /// </summary>
    public string RefType { get; set; } = string.Empty;   // ProductionOrder | PackagingOrder
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string UrunAdi { get; set; } = string.Empty;
    public string TipText { get; set; } = string.Empty;
    public string DurumText { get; set; } = string.Empty;
    /// <summary>
    /// Null means the order has no shift, and such rows stay visible whichever shift is selected.
    /// </summary>
    public int? ShiftId { get; set; }
    public string VardiyaText { get; set; } = string.Empty;
    public string AdimOzet { get; set; } = string.Empty;
    public string CcpOzet { get; set; } = string.Empty;
    /// <summary>
    /// Number of this order's CCP parameters whose monitoring interval has run out. It is computed
    /// only for in-progress production orders and is always 0 for packaging rows.
    /// </summary>
    public int GecikmisCcpSayisi { get; set; }
    public bool Gecikmis => GecikmisCcpSayisi > 0;
}

public class VardiyaAdimVM
{
    /// <summary>
    /// Copied from the step's Sequence, which also sets the order of the detail list.
    /// </summary>
    public int Sira { get; set; }
    public string Ad { get; set; } = string.Empty;
    public string DurumText { get; set; } = string.Empty;
    /// <summary>
    /// Completion time is shown if present, otherwise start time, otherwise empty.
    /// </summary>
    public string Zaman { get; set; } = string.Empty;   // HH:mm
    public bool IsCcp { get; set; }
}

public class VardiyaCcpVM
{
    public int ParametreId { get; set; }
    public string Ad { get; set; } = string.Empty;
    public string OlcumTipi { get; set; } = string.Empty;
    /// <summary>
    /// MinLimit, TargetValue and MaxLimit take the temperature values when set and fall back to the
    /// duration values. RecordCcpAsync checks a measurement against them.
    /// </summary>
    public decimal? MinLimit { get; set; }
    public decimal? TargetValue { get; set; }
    public decimal? MaxLimit { get; set; }
    public string Birim { get; set; } = string.Empty;
    public string LimitText { get; set; } = string.Empty;
    public string FrekansText { get; set; } = string.Empty;
    public string SonOlcumText { get; set; } = string.Empty;
    /// <summary>
    /// Uses the same overdue rule as GecikmisCcpSayisi, applied to one parameter.
    /// </summary>
    public bool Gecikmis { get; set; }
}

public class CcpOlcumSatirVM
{
    public string Zaman { get; set; } = string.Empty;
    public string Adim { get; set; } = string.Empty;
    public string Deger { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the stored IsWithinLimits flag, not recomputed from the limits.
    /// </summary>
    public bool LimitIci { get; set; }
    public string Olcen { get; set; } = string.Empty;
}

/// <summary>
/// Vardiya Kontrol Paneli. Gün + vardiya; o vardiyanın
/// üretim/paketleme emirleri, adımları ve CCP durumu tek yüzeyde.
/// </summary>
public partial class ShiftControlPanelViewModel : PageViewModel
{
    /// <summary>
    /// Each load, detail load and save creates its own short-lived context from this factory.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional, and used only to resolve IAuthService. When it is null, measurements are saved
    /// with a null measurer name and id.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Created only after a load reaches past YenileAsync. A load that throws earlier leaves it
    /// null, so a later load tries again.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _timer;

    public override string RequiredPermissionCode => "PROD.ORDERS.VIEW";

    [ObservableProperty] private DateTime _selectedDate = DateTime.Today;
    [ObservableProperty] private ObservableCollection<ShiftDefinition> _shifts = new();
    /// <summary>
    /// Null means no shift filter, so every order of the day is listed.
    /// </summary>
    [ObservableProperty] private int? _selectedShiftId;

    [ObservableProperty] private ObservableCollection<VardiyaEmirVM> _orders = new();
    /// <summary>
    /// Assigning this runs OnSelectedOrderChanged, which loads or clears the detail lists.
    /// </summary>
    [ObservableProperty] private VardiyaEmirVM? _selectedOrder;
    [ObservableProperty] private ObservableCollection<VardiyaAdimVM> _steps = new();
    [ObservableProperty] private ObservableCollection<VardiyaCcpVM> _ccpDurumlar = new();
    [ObservableProperty] private ObservableCollection<CcpOlcumSatirVM> _sonOlcumler = new();

    // CCP ölçüm girişi
    [ObservableProperty] private VardiyaCcpVM? _selectedCcp;
    /// <summary>
    /// Reset to 0 after each successful save.
    /// </summary>
    [ObservableProperty] private decimal _olcumDeger;
    [ObservableProperty] private string? _olcumDuzelticiFaaliyet;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GecikmisVar))]
    private int _gecikmisSayisi;
    public bool GecikmisVar => GecikmisSayisi > 0;

    public ShiftControlPanelViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Vardiya Kontrol Paneli", "Gün + vardiya bazlı üretim/paketleme ve CCP takibi", "ViewDashboard")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Runs with IsLoading set. Any exception becomes an error message instead of propagating, so
    /// the timer and property-change callers can start it without awaiting.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Vardiya listesi bir kez yüklenir;
            // açılışta şu anki vardiya otomatik seçilir.
            if (Shifts.Count == 0)
            {
                var vardiyalar = await ctx.ShiftDefinitions.AsNoTracking()
                    .Where(s => s.IsActive)
                    .OrderBy(s => s.SortOrder)
                    .ToListAsync();
                Shifts = new ObservableCollection<ShiftDefinition>(vardiyalar);

                // Assigning SelectedShiftId here runs OnSelectedShiftIdChanged, which starts
                // another LoadDataAsync without awaiting it while this call continues.
                if (SelectedShiftId == null)
                {
                    var simdiki = ShiftHelper.DetectCurrentShift(Shifts);
                    SelectedShiftId = simdiki?.Id;
                }
            }

            // Reuses this context for the order queries and for refreshing the selected order's
            // detail.
            await YenileAsync(ctx);

            // Canlı durum için 60 sn'de bir seçili güne göre otomatik yenile.
            if (_timer == null)
            {
                _timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(60)
                };
                // The tick handler ignores any exception. LoadDataAsync already reports its own
                // errors through SetError.
                _timer.Tick += async (_, _) => { try { await LoadDataAsync(); } catch { } };
                _timer.Start();
            }
        }
        catch (Exception ex)
        {
            SetError($"Panel yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
            // Set even when loading failed, so the page counts as initialized after the first
            // attempt.
            IsDataInitialized = true;
        }
    }

    /// <summary>Seçili gün + vardiyaya ait emirleri ve her emrin CCP takibini kur.
    /// Ağır sorgular tek seferde; satırlar bellekten dolaşılır (N+1 yok).</summary>
    private async Task YenileAsync(CyriviaDbContext ctx)
    {
        // The day is the half-open range [gun, gun + 1 day), so an order planned at exactly
        // midnight of the next day falls on the next day.
        var gun = SelectedDate.Date;
        var gunSonu = gun.AddDays(1);
        int? vardiya = SelectedShiftId;

        // Only planned, released and in-progress production orders are shown. Completed or
        // cancelled orders drop out.
        var uretimler = await ctx.ProductionOrders.AsNoTracking()
            .Include(o => o.Product)
            .Where(o => o.IsActive && !o.IsDeleted && o.PlannedStartDate >= gun && o.PlannedStartDate < gunSonu
                     && (o.Status == ProductionStatus.Planned || o.Status == ProductionStatus.Released || o.Status == ProductionStatus.InProgress))
            .ToListAsync();

        // Packaging orders also include Draft and need a planned start date, because the date
        // filter cannot match a null value.
        var paketlemeler = await ctx.PackagingOrders.AsNoTracking()
            .Include(o => o.SourceProduct)
            .Where(o => o.IsActive && !o.IsDeleted && o.PlannedStartDate != null
                     && o.PlannedStartDate >= gun && o.PlannedStartDate < gunSonu
                     && (o.Status == PackagingOrderStatus.Planned || o.Status == PackagingOrderStatus.Released || o.Status == PackagingOrderStatus.InProgress || o.Status == PackagingOrderStatus.Draft))
            .ToListAsync();

        // These ids drive the step, measurement and BOM lookups below, so those queries run once
        // for all orders instead of once per order.
        var uretimIds = uretimler.Select(o => o.Id).ToList();

        var adimlar = await ctx.ProductionOrderSteps.AsNoTracking()
            .Where(s => uretimIds.Contains(s.ProductionOrderId))
            .ToListAsync();

        var olcumler = await ctx.ProductionCCPMeasurements.AsNoTracking()
            .Where(m => uretimIds.Contains(m.ProductionOrderId) && !m.IsDeleted)
            .ToListAsync();

        var bomIds = uretimler.Select(o => o.BOMId).Distinct().ToList();
        var parametreler = await ctx.BOMProductionParameters.AsNoTracking()
            .Where(p => bomIds.Contains(p.BOMId) && p.IsCriticalControlPoint && !p.IsDeleted)
            .ToListAsync();

        // Captured once, so every overdue check in this pass compares against the same moment.
        var simdi = DateTime.Now;
        var liste = new List<VardiyaEmirVM>();

        foreach (var o in uretimler)
        {
            var oAdimlar = adimlar.Where(a => a.ProductionOrderId == o.Id).ToList();
            var ccpler = parametreler.Where(p => p.BOMId == o.BOMId).ToList();
            var oOlcumler = olcumler.Where(m => m.ProductionOrderId == o.Id).ToList();

            // The overdue base is the latest measurement for that parameter, else the actual
            // start, else the planned start. Example: every 30 min, last measured 10:00, now 10:45
            // gives 45 > 30, so the parameter counts as overdue.
            int gec = 0;
            if (o.Status == ProductionStatus.InProgress)
            {
                // The pattern `is > 0` skips parameters with a null or zero frequency, which are
                // shown as "serbest".
                foreach (var p in ccpler.Where(p => p.MonitoringFrequencyMinutes is > 0))
                {
                    var son = oOlcumler.Where(m => m.BOMProductionParameterId == p.Id)
                                       .OrderByDescending(m => m.MeasuredAt).FirstOrDefault();
                    var temel = son?.MeasuredAt ?? o.ActualStartDate ?? o.PlannedStartDate;
                    if ((simdi - temel).TotalMinutes > p.MonitoringFrequencyMinutes!.Value)
                        gec++;
                }
            }

            liste.Add(new VardiyaEmirVM
            {
                RefType = "ProductionOrder",
                Id = o.Id,
                OrderNumber = o.OrderNumber,
                UrunAdi = o.Product?.ProductName ?? "",
                TipText = "Üretim",
                DurumText = EnumHelper.GetDescription(o.Status),
                ShiftId = o.ShiftId,
                VardiyaText = Shifts.FirstOrDefault(s => s.Id == o.ShiftId)?.ShiftName ?? "—",
                AdimOzet = oAdimlar.Count > 0
                    ? $"{oAdimlar.Count(a => a.Status == 2)}/{oAdimlar.Count} adım"
                    : "adım yok",
                CcpOzet = ccpler.Count > 0 ? $"{oOlcumler.Count} ölçüm / {ccpler.Count} CCP" : "CCP yok",
                GecikmisCcpSayisi = gec
            });
        }

        // Packaging rows get placeholder step and CCP summaries and never count as overdue.
        foreach (var o in paketlemeler)
        {
            liste.Add(new VardiyaEmirVM
            {
                RefType = "PackagingOrder",
                Id = o.Id,
                OrderNumber = o.OrderNumber,
                UrunAdi = o.SourceProduct?.ProductName ?? "",
                TipText = "Paketleme",
                DurumText = EnumHelper.GetDescription(o.Status),
                ShiftId = o.ShiftId,
                VardiyaText = Shifts.FirstOrDefault(s => s.Id == o.ShiftId)?.ShiftName ?? "—",
                AdimOzet = "—",
                CcpOzet = "—",
                GecikmisCcpSayisi = 0
            });
        }

        // Vardiyası atanmamış emirler her vardiyada görünür.
        if (vardiya.HasValue)
            liste = liste.Where(r => !r.ShiftId.HasValue || r.ShiftId == vardiya.Value).ToList();

        // Gecikmişler önce, sonra emir no.
        Orders = new ObservableCollection<VardiyaEmirVM>(
            liste.OrderByDescending(r => r.GecikmisCcpSayisi).ThenBy(r => r.OrderNumber));
        // Updating GecikmisSayisi also raises the change for GecikmisVar through
        // NotifyPropertyChangedFor.
        GecikmisSayisi = liste.Sum(r => r.GecikmisCcpSayisi);

        // Seçiliyi yenile (aynı emir listede varsa detayı tazele).
        if (SelectedOrder != null)
        {
            var secili = Orders.FirstOrDefault(r => r.RefType == SelectedOrder.RefType && r.Id == SelectedOrder.Id);
            // The row is a new instance, so this assignment fires OnSelectedOrderChanged. If the
            // order has left the list, the value becomes null and the detail lists are cleared.
            SelectedOrder = secili;
            if (secili != null)
                await DetayYukleAsync(ctx, secili);
        }
    }

    /// <summary>
    /// Gives the detail load its own context and turns a failure into an error message.
    /// Property-change callers do not await it.
    /// </summary>
    private async Task DetaySarAsync(VardiyaEmirVM emir)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            await DetayYukleAsync(ctx, emir);
        }
        catch (Exception ex)
        {
            SetError($"Detay yüklenemedi: {ex.Message}");
        }
    }

    private async Task DetayYukleAsync(CyriviaDbContext ctx, VardiyaEmirVM emir)
    {
        // Only production orders have steps and CCP data here, so any other RefType empties the
        // detail lists.
        if (emir.RefType != "ProductionOrder")
        {
            // PackagingOrder'ın ayrı bir adım/CCP tablosu yok — paneli temizle.
            Steps.Clear();
            CcpDurumlar.Clear();
            SonOlcumler.Clear();
            return;
        }

        // Adımlar
        var adimlar = await ctx.ProductionOrderSteps.AsNoTracking()
            .Where(s => s.ProductionOrderId == emir.Id)
            .OrderBy(s => s.Sequence)
            .ToListAsync();
        // Step status 1 maps to in progress, 2 to completed, and any other value to waiting.
        Steps = new ObservableCollection<VardiyaAdimVM>(adimlar.Select(a => new VardiyaAdimVM
        {
            Sira = a.Sequence,
            Ad = a.Name,
            DurumText = a.Status switch
            {
                1 => "Devam ediyor",
                2 => "Tamamlandı",
                _ => "Bekliyor"
            },
            Zaman = a.CompletedAt?.ToString("HH:mm") ?? a.StartedAt?.ToString("HH:mm") ?? "",
            IsCcp = a.IsCCP
        }));

        // FirstAsync throws if the order no longer exists. The exception surfaces as an error
        // through the caller's catch block.
        var order = await ctx.ProductionOrders.AsNoTracking().Where(o => o.Id == emir.Id)
                             .Select(o => new { o.BOMId, o.ActualStartDate, o.PlannedStartDate, o.Status })
                             .FirstAsync();

        var parametreler = await ctx.BOMProductionParameters.AsNoTracking()
            .Where(p => p.BOMId == order.BOMId && p.IsCriticalControlPoint && !p.IsDeleted)
            .OrderBy(p => p.StepOrder)
            .ToListAsync();

        // Sorted newest first, so FirstOrDefault per parameter finds the latest reading and
        // Take(15) keeps the 15 newest.
        var olcumler = await ctx.ProductionCCPMeasurements.AsNoTracking()
            .Where(m => m.ProductionOrderId == emir.Id && !m.IsDeleted)
            .OrderByDescending(m => m.MeasuredAt)
            .ToListAsync();

        var simdi = DateTime.Now;

        // CCP durum paneli
        CcpDurumlar = new ObservableCollection<VardiyaCcpVM>(parametreler.Select(p =>
        {
            var sonOlcum = olcumler.FirstOrDefault(m => m.BOMProductionParameterId == p.Id);
            bool gecikmis = false;
            // Same overdue rule and fallback chain as in YenileAsync, but applied to one parameter
            // at a time.
            if (order.Status == ProductionStatus.InProgress && p.MonitoringFrequencyMinutes is > 0)
            {
                var temel = sonOlcum?.MeasuredAt ?? order.ActualStartDate ?? order.PlannedStartDate;
                gecikmis = (simdi - temel).TotalMinutes > p.MonitoringFrequencyMinutes!.Value;
            }

            return new VardiyaCcpVM
            {
                ParametreId = p.Id,
                Ad = $"{p.StepOrder}. {p.StepName}",
                LimitText = LimitMetni(p),
                FrekansText = p.MonitoringFrequencyMinutes is > 0 ? $"her {p.MonitoringFrequencyMinutes} dk" : "serbest",
                SonOlcumText = sonOlcum == null
                    ? "ölçüm YOK"
                    : $"{sonOlcum.MeasuredValue:N1} {sonOlcum.Unit} ({sonOlcum.MeasuredAt:HH:mm})",
                Gecikmis = gecikmis,
                MinLimit = p.MinTemperature ?? p.MinDuration,
                MaxLimit = p.MaxTemperature ?? p.MaxDuration,
                TargetValue = p.TargetTemperature ?? p.TargetDuration,
                OlcumTipi = p.TargetTemperature != null || p.MinTemperature != null || p.MaxTemperature != null ? "Sıcaklık" : "Süre",
                Birim = p.TargetTemperature != null || p.MinTemperature != null || p.MaxTemperature != null ? "°C" : "dk"
            };
        }));

        SonOlcumler = new ObservableCollection<CcpOlcumSatirVM>(olcumler.Take(15).Select(m => new CcpOlcumSatirVM
        {
            Zaman = m.MeasuredAt.ToString("dd.MM HH:mm"),
            Adim = m.StepName,
            Deger = $"{m.MeasuredValue:N1} {m.Unit}",
            LimitIci = m.IsWithinLimits,
            Olcen = m.MeasuredByName ?? ""
        }));
    }

    /// <summary>Parametrenin sayısal limit metni (°C veya dk).</summary>
    private static string LimitMetni(CYRIVIA.Domain.Entities.Production.BOMProductionParameter p)
    {
        // Temperature is checked before duration, and a missing bound prints a dash. A minimum of
        // 72 with no maximum gives "72–— °C".
        if (p.MinTemperature != null || p.MaxTemperature != null)
            return $"{p.MinTemperature?.ToString("N0") ?? "—"}–{p.MaxTemperature?.ToString("N0") ?? "—"} °C";
        if (p.MinDuration != null || p.MaxDuration != null)
            return $"{p.MinDuration?.ToString() ?? "—"}–{p.MaxDuration?.ToString() ?? "—"} dk";
        return "limit tanımsız";
    }

    /// <summary>
    /// Order of checks: a production order must be selected, then a CCP, then the limits are
    /// tested. The save happens only after all three pass.
    /// </summary>
    [RelayCommand]
    private async Task RecordCcpAsync()
    {
        var emir = SelectedOrder;
        var ccp = SelectedCcp;
        if (emir == null || emir.RefType != "ProductionOrder")
        {
            SetError("Önce bir ÜRETİM emri seçin.");
            return;
        }
        if (ccp == null)
        {
            SetError("Ölçüm yapılacak CCP'yi seçin.");
            return;
        }

        try
        {
            IsLoading = true;

            // Limit dışı → düzeltici faaliyet zorunlu.
            bool within = (ccp.MinLimit == null || OlcumDeger >= ccp.MinLimit.Value)
                       && (ccp.MaxLimit == null || OlcumDeger <= ccp.MaxLimit.Value);

            // This return sits inside the try block, so the finally block still clears IsLoading.
            if (!within && string.IsNullOrWhiteSpace(OlcumDuzelticiFaaliyet))
            {
                SetError("Ölçüm LİMİT DIŞI — düzeltici faaliyet girilmeden kaydedilemez.");
                return;
            }

            var auth = _serviceProvider?.GetService(typeof(IAuthService)) as IAuthService;
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            ctx.ProductionCCPMeasurements.Add(new CYRIVIA.Domain.Entities.Production.ProductionCCPMeasurement
            {
                ProductionOrderId = emir.Id,
                BOMProductionParameterId = ccp.ParametreId,
                StepName = ccp.Ad,
                MeasurementType = ccp.OlcumTipi,
                MeasuredValue = OlcumDeger,
                Unit = ccp.Birim,
                MinLimit = ccp.MinLimit,
                TargetValue = ccp.TargetValue,
                MaxLimit = ccp.MaxLimit,
                IsWithinLimits = within,
                MeasuredAt = DateTime.Now,
                MeasuredByName = auth?.CurrentUser?.FullName,
                MeasuredByUserId = auth?.CurrentUser?.Id,
                ShiftId = SelectedShiftId,
                Notes = within ? null : OlcumDuzelticiFaaliyet,
                IsActive = true
            });
            await ctx.SaveChangesAsync();

            SetSuccess(within ? "CCP ölçümü kaydedildi (limit içi)." : "CCP ölçümü kaydedildi — LİMİT DIŞI, düzeltici faaliyet not edildi.");
            // The inputs are cleared before reloading, so the form is empty for the next entry.
            OlcumDeger = 0;
            OlcumDuzelticiFaaliyet = null;
            // Reloads the order list and, through the selection restore, the detail of the same
            // order.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Ölçüm kaydedilemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OncekiGun() => SelectedDate = SelectedDate.AddDays(-1);

    [RelayCommand]
    private void SonrakiGun() => SelectedDate = SelectedDate.AddDays(1);

    [RelayCommand]
    private void Bugun() => SelectedDate = DateTime.Today;

    /// <summary>
    /// Starts a reload without awaiting it. LoadDataAsync reports its own errors.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime value) => _ = LoadDataAsync();

    partial void OnSelectedShiftIdChanged(int? value) => _ = LoadDataAsync();

    /// <summary>
    /// A null selection clears the detail lists directly. Otherwise DetaySarAsync loads them
    /// without being awaited.
    /// </summary>
    partial void OnSelectedOrderChanged(VardiyaEmirVM? value)
    {
        if (value == null)
        {
            Steps.Clear();
            CcpDurumlar.Clear();
            SonOlcumler.Clear();
            return;
        }
        _ = DetaySarAsync(value);
    }
}
