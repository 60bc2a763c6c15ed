/*
 * Backs the production plan page: it reads active, non-deleted plans that match the date-overlap,
 * status, type and search filters into Plans, and fills the summary counters from the same query.
 * Selecting a plan copies its active lines into PlanDetails and re-evaluates which status commands
 * are enabled. Each write (approve, start, complete, soft delete, clone, shift assignment) opens
 * its own short-lived context and re-reads the row; plan actions then reload the list, and
 * _sonSecilenPlanId carries the selection across reloads because every load creates new untracked
 * plan objects. Order release, the permission check, the session user and the pages it opens are
 * all resolved from the optional service provider. The calendar and shift views share
 * _allScheduleItems, which is loaded from production orders, packaging orders and plan lines that
 * have no order yet, then rebuilt into a 42-day month grid and per-shift columns for one chosen
 * day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    public partial class ProductionPlanViewModel : PageViewModel
    {
        /// <summary>
        /// Each operation creates and disposes its own context from this factory, so loads and
        /// writes never share tracked entities.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IProductionOrderService _orderService;
        private readonly IMRPService _mrpService;

        /// <summary>
        /// LoadPlansAsync refills this collection in place with untracked plans, each including its
        /// lines and their products.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProductionPlan> _plans = new();

        /// <summary>Seçilen planın aktif kalemleri (satır sırasıyla).</summary>
        [ObservableProperty]
        private ObservableCollection<ProductionPlanDetail> _planDetails = new();

        /// <summary>
        /// Holds an instance taken from Plans; after a reload it is replaced by the matching new
        /// instance, which fires OnSelectedPlanChanged again.
        /// </summary>
        [ObservableProperty]
        private ProductionPlan? _selectedPlan;

        [ObservableProperty]
        private ProductionPlanDetail? _selectedDetail;

        // Filters
        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// The default filter window runs from one month before today to three months after it;
        /// ClearFiltersAsync restores the same values.
        /// </summary>
        [ObservableProperty]
        private DateTime _startDate = DateTime.Today.AddMonths(-1);

        [ObservableProperty]
        private DateTime _endDate = DateTime.Today.AddMonths(3);

        /// <summary>
        /// Null means the status or type filter is not applied.
        /// </summary>
        [ObservableProperty]
        private ProductionPlanStatus? _selectedStatus;

        [ObservableProperty]
        private ProductionPlanType? _selectedType;

        // Statistics
        [ObservableProperty]
        private int _totalPlans;

        [ObservableProperty]
        private int _draftPlans;

        [ObservableProperty]
        private int _plannedCount;

        [ObservableProperty]
        private int _inProgressCount;

        /// <summary>
        /// This is the sum of each filtered plan's stored TotalPlannedQuantity, not a sum computed
        /// over its lines.
        /// </summary>
        [ObservableProperty]
        private decimal _totalQuantity;

        /// <summary>"Emirleri Üret" sonucu — ne üretildi / suya düştü.</summary>
        [ObservableProperty]
        private string? _orderGenMessage;

        /// <summary>Yeniden yüklemede seçimi bu plana geri taşır.</summary>
        private int? _sonSecilenPlanId;

        /// <summary>
        /// Optional. When it is null, YetkiVar returns false, OturumKullaniciId returns null, and
        /// every page navigation or order release reports a missing service.
        /// </summary>
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>Liste / takvim / vardiya görünüm modu.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsListMode))]
        [NotifyPropertyChangedFor(nameof(IsCalendarMode))]
        [NotifyPropertyChangedFor(nameof(IsShiftMode))]
        private PlanViewMode _viewMode = PlanViewMode.List;

        /// <summary>
        /// The NotifyPropertyChangedFor attributes on _viewMode raise all three flags whenever
        /// ViewMode changes.
        /// </summary>
        public bool IsListMode => ViewMode == PlanViewMode.List;
        public bool IsCalendarMode => ViewMode == PlanViewMode.Calendar;
        public bool IsShiftMode => ViewMode == PlanViewMode.Shift;

        /// <summary>
        /// SetViewMode picks the value from a string passed by the view.
        /// </summary>
        public enum PlanViewMode { List, Calendar, Shift }

        /// <summary>Takvim ayı — kalemler gün hücrelerine gruplanır.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PeriodTitle))]
        private DateTime _calendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>
        /// After RebuildCalendar this always holds 42 cells, and it is replaced as a whole
        /// collection rather than edited.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CalendarDayCell> _calendarDays = new();

        /// <summary>Takvimde seçilen emir — detayda gösterilir.</summary>
        [ObservableProperty]
        private ScheduleItem? _selectedScheduleItem;

        /// <summary>Vardiya atama işleminin bilgi satırı.</summary>
        [ObservableProperty]
        private string? _scheduleMessage;

        /// <summary>Vardiya-emir timeline'ı — seçili gün (Sabah/Akşam/Gece kolonları).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShiftDayTitle))]
        private DateTime _shiftDay = DateTime.Today;

        /// <summary>
        /// The shift columns cover only ShiftDay; RebuildShiftLanes replaces each collection.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ScheduleItem> _shiftMorningItems = new();

        [ObservableProperty]
        private ObservableCollection<ScheduleItem> _shiftEveningItems = new();

        [ObservableProperty]
        private ObservableCollection<ScheduleItem> _shiftNightItems = new();

        /// <summary>
        /// Holds the active shift definitions ordered by letter, reloaded on every schedule
        /// refresh; letters A, B and C map to the morning, evening and night columns.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ShiftDefinition> _scheduleShifts = new();

        /// <summary>Vardiya kolonu başlık etiketleri — varsayılan adlarla başlar.</summary>
        [ObservableProperty]
        private string _morningShiftLabel = "Sabah";

        [ObservableProperty]
        private string _eveningShiftLabel = "Akşam";

        [ObservableProperty]
        private string _nightShiftLabel = "Gece";

        /// <summary>Henüz vardiya atanmamış emirler.</summary>
        [ObservableProperty]
        private ObservableCollection<ScheduleItem> _shiftUnassignedItems = new();

        /// <summary>Takvim ve vardiya görünümlerinin taban verisi.</summary>
        private readonly List<ScheduleItem> _allScheduleItems = new();

        /// <summary>
        /// Viewing the page needs this code, while every changing action also checks
        /// PROD.PLANS.MANAGE through YetkiVar.
        /// </summary>
        public override string RequiredPermissionCode => "PROD.PLANS.VIEW";

        /// <summary>
        /// Both option lists are re-evaluated each time they are read.
        /// </summary>
        public List<EnumDisplayItem<ProductionPlanStatus>> StatusOptions => EnumHelper.GetDisplayItems<ProductionPlanStatus>();
        public List<EnumDisplayItem<ProductionPlanType>> TypeOptions => EnumHelper.GetDisplayItems<ProductionPlanType>();

        // Empty state özelliği
        public bool PlanYok => IsDataInitialized && !IsLoading && !HasError && Plans.Count == 0;

        /// <summary>Seçili planın durumuna dayalı komut kapıları.
        /// Onay: yalnız Taslak · Başlatma: Planlandı · Tamamlama: Yürütülüyor · Emir üretimi: Planlandı/Yürütülüyor.</summary>
        public bool OnaylanabilirMi => SelectedPlan?.Status == ProductionPlanStatus.Draft;
        /// <summary>
        /// These gates read the cached SelectedPlan, so they reflect the status at the last load;
        /// the write commands re-read the row before changing it.
        /// </summary>
        public bool BaslatilabilirMi => SelectedPlan?.Status == ProductionPlanStatus.Planned;
        public bool TamamlanabilirMi => SelectedPlan?.Status == ProductionPlanStatus.InProgress;
        public bool EmirUretilebilirMi => SelectedPlan?.Status == ProductionPlanStatus.Planned
                                       || SelectedPlan?.Status == ProductionPlanStatus.InProgress;

        /// <summary>
        /// Status changes reach the page only through reloads that bring new plan instances, so the
        /// gates have to be re-announced whenever the selection or the list changes.
        /// </summary>
        private void DurumKapilariniBildir()
        {
            OnPropertyChanged(nameof(OnaylanabilirMi));
            OnPropertyChanged(nameof(BaslatilabilirMi));
            OnPropertyChanged(nameof(TamamlanabilirMi));
            OnPropertyChanged(nameof(EmirUretilebilirMi));
            // The generated commands re-query their CanExecute gate only after
            // NotifyCanExecuteChanged, so without these calls buttons would keep their old enabled
            // state.
            ApprovePlanCommand.NotifyCanExecuteChanged();
            StartPlanCommand.NotifyCanExecuteChanged();
            CompletePlanCommand.NotifyCanExecuteChanged();
            GenerateOrdersFromPlanCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Turns the enum into its description text through EnumHelper for use in user messages.
        /// </summary>
        private static string DurumAdi(ProductionPlanStatus s) => EnumHelper.GetDescription<ProductionPlanStatus>(s);

        /// <summary>Oturumdaki kullanıcının Id'si (null = oturum yok/servis yok).</summary>
        private int? OturumKullaniciId()
            => (_serviceProvider?.GetService(typeof(IAuthService)) as IAuthService)?.CurrentUser?.Id;

        public ProductionPlanViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IProductionOrderService orderService,
            IMRPService mrpService,
            IServiceProvider? serviceProvider = null)
            : base("Üretim Planı", "MPS/MRP üretim planlama", "CalendarClock")
        {
            _contextFactory = contextFactory;
            _orderService = orderService;
            _mrpService = mrpService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>Plan yönetimi yetkisi (PROD.PLANS.MANAGE).</summary>
        private bool YetkiVar()
            => (_serviceProvider?.GetService(typeof(IAuthorizationService)) as IAuthorizationService)?.HasPermission("PROD.PLANS.MANAGE") == true;

        /// <summary>
        /// Starts the refresh without awaiting it, since this override is synchronous;
        /// GeriDonusTazeleAsync catches its own exceptions, so none go unobserved.
        /// </summary>
        public override void OnNavigatedBack()
        {
            _ = GeriDonusTazeleAsync();
        }

        private async Task GeriDonusTazeleAsync()
        {
            // İlk yükleme henüz yapılmadıysa tazelenecek liste yok.
            if (!IsDataInitialized) return;
            // LoadDataAsync already reports its own failures; this catch covers anything that
            // still escapes it.
            try { await LoadDataAsync(); } catch (Exception ex) { SetError($"Liste tazelenirken hata: {ex.Message}"); }
        }

        [RelayCommand(CanExecute = nameof(EmirUretilebilirMi))]
        private async Task GenerateOrdersFromPlanAsync()
        {
            // Cleared first, so a summary from an earlier run never stays next to a new failure.
            OrderGenMessage = null;
            if (SelectedPlan == null) { OrderGenMessage = "Önce bir plan seçin."; return; }
            // Repeats the CanExecute gate inside the method, and the message tells a draft apart
            // from any other ineligible status.
            if (!EmirUretilebilirMi)
            {
                OrderGenMessage = SelectedPlan.Status == ProductionPlanStatus.Draft
                    ? "Taslak plandan emir üretilemez — önce onaylayın."
                    : $"'{DurumAdi(SelectedPlan.Status)}' durumundaki plandan emir üretilemez (yalnız Planlandı veya Yürütülüyor).";
                return;
            }
            if (PlanDetails.Count == 0) { OrderGenMessage = "Seçili planda kalem yok."; return; }
            // Checked after the selection, status and line checks, so those messages take
            // precedence.
            if (!YetkiVar()) { OrderGenMessage = "Bu işlem için yetkiniz yok (Üretim Planı Yönet)."; return; }

            // The Id and status are captured before any await, because the later reload replaces
            // SelectedPlan with a new instance.
            var planId = SelectedPlan.Id;
            var oncekiDurum = SelectedPlan.Status;
            try
            {
                IsLoading = true;
                // Emirler plan emir servisi üzerinden üretilir.
                var release = _serviceProvider?.GetService(typeof(IPlanReleaseService)) as IPlanReleaseService;
                // Returning here still runs the finally block, so IsLoading is reset.
                if (release == null) { OrderGenMessage = "Plan emir servisi bulunamadı."; return; }
                // The second argument is passed as false; the result carries the counts of created
                // production and packaging orders, a summary text and an error list.
                var result = await release.ReleasePlanAsync(planId, false);
                if (!result.IsSuccess || result.Data == null)
                {
                    OrderGenMessage = result.ErrorMessage ?? "Emir üretimi başarısız.";
                    return;
                }
                // At most three reported errors are appended, joined by " · "; a result with five
                // errors shows only the first three.
                var ozet = result.Data.Ozet + (result.Data.Hatalar.Count > 0
                    ? " " + string.Join(" · ", result.Data.Hatalar.Take(3)) : "");

                // Emir üretildiyse Planlandı durumundaki plan yürütmeye alınır;
                // hiç emir üretilmediyse durum değişmez.
                if (result.Data.UretimEmriSayisi + result.Data.PaketlemeEmriSayisi > 0
                    && oncekiDurum == ProductionPlanStatus.Planned)
                {
                    // The status change uses a fresh context and checks for Planned again, so a
                    // plan that another session has already moved is left unchanged. A failure
                    // here is appended to the summary instead of hiding the successful release.
                    try
                    {
                        await using var durumContext = await _contextFactory.CreateDbContextAsync();
                        var p = await durumContext.ProductionPlans.FindAsync(planId);
                        if (p != null && p.Status == ProductionPlanStatus.Planned)
                        {
                            p.Status = ProductionPlanStatus.InProgress;
                            p.ModifiedDate = DateTime.Now;
                            p.ModifiedBy = OturumKullaniciId();
                            durumContext.Denetle("Uretim", "Issue", "ProductionPlans", p.Id,
                                $"Üretim planı yürütmeye alındı (emir üretimi sonrası otomatik): {p.PlanNumber} — {p.Name}",
                                p.PlanNumber, "INFO");
                            await durumContext.SaveChangesAsync();
                            ozet += " · Plan yürütmeye alındı.";
                        }
                    }
                    catch (Exception ex)
                    {
                        ozet += $" · Plan durumu güncellenemedi: {ex.Message}";
                    }
                }

                // LoadDataAsync sets OrderGenMessage to null, so the summary is assigned only
                // after the reload.
                await LoadDataAsync();
                OrderGenMessage = ozet;
            }
            catch (Exception ex) { OrderGenMessage = $"Hata: {ex.Message}"; }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                OrderGenMessage = null;

                // One context serves the list and then the statistics; the two run one after the
                // other, never in parallel.
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Liste / özet ayrı: özet patlarsa liste, liste patlarsa özet boş
                // kalmasın.
                try { await LoadPlansAsync(context); }
                catch (Exception planEx) { Plans.Clear(); SetError($"Liste yüklenemedi: {planEx.Message}"); }

                // If the statistics fail, all five counters are reset to zero while the list that
                // already loaded stays visible.
                try { await LoadStatisticsAsync(context); }
                catch (Exception statEx) { TotalPlans = DraftPlans = PlannedCount = InProgressCount = 0; TotalQuantity = 0; SetError($"Özet hesaplanamadı: {statEx.Message}"); }
            }
            catch (Exception ex)
            {
                SetError($"Veriler yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
                // Set even after a failure, so the empty-state flag and the back-navigation
                // refresh both work once the first attempt has finished, whatever its outcome.
                IsDataInitialized = true;
            }
        }

        /// <summary>Liste ve özetin ortak filtresi: plan tarih aralığı filtre aralığıyla
        /// kesişen aktif planlar; durum, tip ve plan no/ad araması.</summary>
        private IQueryable<ProductionPlan> FiltreliPlanlar(CyriviaDbContext context)
        {
            // The filter values are copied into locals first, so the query uses the values of this
            // moment even though it runs later, across several awaits.
            var bas = StartDate;
            var bit = EndDate;
            var durum = SelectedStatus;
            var tip = SelectedType;
            var ara = SearchText;

            // A plan is kept when its date range overlaps the filter window, meaning it starts on
            // or before the filter end and ends on or after the filter start; a plan that began
            // before the window but is still running is included.
            var query = context.ProductionPlans
                .Where(pp => pp.IsActive && !pp.IsDeleted
                          && pp.PlanStartDate <= bit
                          && pp.PlanEndDate >= bas);

            if (durum.HasValue)
                query = query.Where(pp => pp.Status == durum.Value);
            if (tip.HasValue)
                query = query.Where(pp => pp.Type == tip.Value);
            // Search applies only to non-blank text, and it matches either the plan number or the
            // name.
            if (!string.IsNullOrWhiteSpace(ara))
                query = query.Where(pp => pp.PlanNumber.Contains(ara) ||
                                         pp.Name.Contains(ara));

            return query;
        }

        private async Task LoadPlansAsync(CyriviaDbContext context)
        {
            // Lines and their products are included so that selecting a plan fills PlanDetails
            // without another query. Results come newest start date first, then by plan number.
            // AsNoTracking means edits to these objects are never saved.
            var items = await FiltreliPlanlar(context)
                .Include(pp => pp.Details)
                    .ThenInclude(d => d.Product)
                .AsNoTracking()
                .OrderByDescending(pp => pp.PlanStartDate)
                .ThenBy(pp => pp.PlanNumber)
                .ToListAsync();

            Plans.Clear();
            foreach (var item in items)
            {
                Plans.Add(item);
            }
            // Raised explicitly in addition to the collection's own change events.
            OnPropertyChanged(nameof(Plans));

            // Son seçilen plan yeni listede varsa yeniden seçilir.
            if (_sonSecilenPlanId.HasValue)
            {
                // The plan is matched by Id because the reload produced new objects; assigning
                // SelectedPlan fires OnSelectedPlanChanged, which rebuilds PlanDetails.
                var secilecek = Plans.FirstOrDefault(p => p.Id == _sonSecilenPlanId.Value);
                if (secilecek != null) SelectedPlan = secilecek;
            }
            OnPropertyChanged(nameof(PlanYok));
            // The gates are re-announced even when the selection stays the same, because the
            // selected plan's status may have changed.
            DurumKapilariniBildir();
        }

        private async Task LoadStatisticsAsync(CyriviaDbContext context)
        {
            // Özet, listeyle aynı filtre gövdesi üstünden sıralı sorgularla hesaplanır.
            var plansInRange = FiltreliPlanlar(context);

            // Each count is awaited before the next starts, because one context cannot run
            // concurrent operations; all five queries apply the shared filter.
            TotalPlans = await plansInRange.CountAsync();
            DraftPlans = await plansInRange.CountAsync(pp => pp.Status == ProductionPlanStatus.Draft);
            PlannedCount = await plansInRange.CountAsync(pp => pp.Status == ProductionPlanStatus.Planned);
            InProgressCount = await plansInRange.CountAsync(pp => pp.Status == ProductionPlanStatus.InProgress);
            TotalQuantity = await plansInRange.SumAsync(pp => pp.TotalPlannedQuantity);
        }

        /// <summary>
        /// PlanYok depends on base-class properties, so any change to the loading, error or
        /// initialized state re-raises it; changes to Plans are announced from LoadPlansAsync.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(IsLoading) || e.PropertyName == nameof(ErrorMessage)
                || e.PropertyName == nameof(HasError) || e.PropertyName == nameof(IsDataInitialized))
            {
                OnPropertyChanged(nameof(PlanYok));
            }
        }

        [RelayCommand]
        public async Task ApplyFiltersAsync()
        {
            // The filter properties have no change handlers in this class, so the list is re-read
            // only through this command or another reload.
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task ClearFiltersAsync()
        {
            // Restores the same defaults as the field initializers, counted from today.
            StartDate = DateTime.Today.AddMonths(-1);
            EndDate = DateTime.Today.AddMonths(3);
            SelectedStatus = null;
            SelectedType = null;
            SearchText = string.Empty;
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task NewPlanAsync()
        {
            // Permission is checked before the editor and main view models are resolved; a missing
            // registration is reported as an error instead of throwing.
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }
            var vm = _serviceProvider?.GetService(typeof(CreateEditProductionPlanViewModel)) as CreateEditProductionPlanViewModel;
            var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
            if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

            // The new-plan path passes 0, where the edit path passes the selected plan's Id. The
            // editor is initialized before the history push and the page switch, so an
            // initialization that throws leaves this page current.
            await vm.InitializeAsync(0);
            // Pushing the current page to history before switching keeps this page available for
            // back navigation.
            mainVm.PushCurrentToHistory();
            mainVm.CurrentViewModel = vm;
        }

        [RelayCommand]
        public async Task EditPlanAsync()
        {
            if (SelectedPlan == null) return;
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }
            var vm = _serviceProvider?.GetService(typeof(CreateEditProductionPlanViewModel)) as CreateEditProductionPlanViewModel;
            var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
            if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

            await vm.InitializeAsync(SelectedPlan.Id);
            mainVm.PushCurrentToHistory();
            mainVm.CurrentViewModel = vm;
        }

        /// <summary>Seçili planın malzeme ihtiyacı sayfasını açar.</summary>
        [RelayCommand]
        public async Task PlanMalzemeIhtiyaciAsync()
        {
            // Opening the material requirements page needs only a selected plan, with no
            // manage-permission check, unlike the new and edit pages.
            if (SelectedPlan == null) { SetError("Önce bir plan seçin."); return; }
            var vm = _serviceProvider?.GetService(typeof(PlanMaterialRequirementsViewModel)) as PlanMaterialRequirementsViewModel;
            var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
            if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

            await vm.InitializeForPlanAsync(SelectedPlan.Id);
            mainVm.PushCurrentToHistory();
            mainVm.CurrentViewModel = vm;
        }

        [RelayCommand]
        public async Task DeletePlanAsync()
        {
            if (SelectedPlan == null)
                return;

            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }

            // Captured before the awaits below.
            var silinecekPlanId = SelectedPlan.Id;

            // Emir üretilmiş plan silinemez.
            try
            {
                // Counts every line of the plan, whatever its IsDeleted or IsActive flags, that
                // links to a production or packaging order; any such line blocks deletion.
                await using var guardContext = await _contextFactory.CreateDbContextAsync();
                var uretilmisEmir = await guardContext.ProductionPlanDetails.CountAsync(d =>
                    d.ProductionPlanId == silinecekPlanId && (d.ProductionOrderId != null || d.PackagingOrderId != null));
                if (uretilmisEmir > 0)
                {
                    SetError($"Bu plandan {uretilmisEmir} emir üretilmiş; plan silinemez. Önce emirleri iptal edin.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SetError($"Silme kontrolü yapılamadı: {ex.Message}");
                return;
            }

            // The confirmation appears only after the order check passes, so the user is never
            // asked about a plan that cannot be deleted.
            var result = MessageBox.Show(
                $"{SelectedPlan.PlanNumber} numarali planı silmek istediğinize emin misiniz?",
                "Silme Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var guardContext = await _contextFactory.CreateDbContextAsync();
                // Re-reads the plan in a fresh tracked context. If another session has removed the
                // row, the list is reloaded and the error is set afterwards, because LoadDataAsync
                // clears errors.
                var plan = await guardContext.ProductionPlans.FindAsync(SelectedPlan.Id);
                if (plan == null)
                {
                    _sonSecilenPlanId = null;
                    await LoadDataAsync();
                    SetError("Plan bulunamadı — başka bir oturumda silinmiş olabilir.");
                    return;
                }
                // This is a soft delete: the row stays in the table, but both flags exclude it
                // from FiltreliPlanlar. The audit entry is marked CRITICAL, while the other
                // transitions use INFO.
                plan.IsDeleted = true;
                plan.IsActive = false;
                plan.ModifiedDate = DateTime.Now;
                plan.ModifiedBy = OturumKullaniciId(); guardContext.Denetle("Uretim", "Delete", "ProductionPlans", plan.Id, $"Üretim planı silindi: {plan.PlanNumber} — {plan.Name} ('{DurumAdi(plan.Status)}' durumunda)", plan.PlanNumber, "CRITICAL");
                await guardContext.SaveChangesAsync();

                // Clearing the remembered Id stops the reload from trying to reselect the deleted
                // plan.
                _sonSecilenPlanId = null;
                await LoadDataAsync();
                SuccessMessage = "Plan silindi";
            }
            catch (Exception ex)
            {
                SetError($"Silme hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Taslak → Planlandı.</summary>
        [RelayCommand(CanExecute = nameof(OnaylanabilirMi))]
        public async Task ApprovePlanAsync()
        {
            // The cached status is checked first to give an immediate message; the fresh row is
            // checked again inside the try.
            if (SelectedPlan == null) return;
            if (SelectedPlan.Status != ProductionPlanStatus.Draft)
            {
                SetError("Yalnız TASLAK plan onaylanabilir — bu plan '" + DurumAdi(SelectedPlan.Status) + "'.");
                return;
            }
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }
            try
            {
                IsLoading = true; ClearError();
                await using var context = await _contextFactory.CreateDbContextAsync();
                var plan = await context.ProductionPlans.FindAsync(SelectedPlan.Id);
                if (plan == null) { await LoadDataAsync(); SetError("Plan bulunamadı — başka bir oturumda silinmiş olabilir."); return; }
                // The message is built from the fresh status before the reload, and SetError is
                // called after LoadDataAsync because the reload clears errors.
                if (plan.Status != ProductionPlanStatus.Draft) { var bayat = "Plan bu arada '" + DurumAdi(plan.Status) + "' oldu — onaylanamaz."; await LoadDataAsync(); SetError(bayat); return; }
                plan.Status = ProductionPlanStatus.Planned;
                plan.ApprovedAt = DateTime.Now;
                // ApprovedById and ModifiedBy stay null when no session user can be resolved.
                plan.ApprovedById = OturumKullaniciId(); plan.ModifiedDate = DateTime.Now; plan.ModifiedBy = OturumKullaniciId(); context.Denetle("Uretim", "Approve", "ProductionPlans", plan.Id, $"Üretim planı onaylandı: {plan.PlanNumber} — {plan.Name}", plan.PlanNumber, "INFO");
                await context.SaveChangesAsync();
                await LoadDataAsync(); SuccessMessage = "Plan onaylandı";
            }
            catch (Exception ex) { SetError($"Onaylama hatası: {ex.Message}"); }
            finally { IsLoading = false; }
        }

        /// <summary>Planlandı → Yürütülüyor (elle başlatma).</summary>
        [RelayCommand(CanExecute = nameof(BaslatilabilirMi))]
        public async Task StartPlanAsync()
        {
            if (SelectedPlan == null) return;
            // Uses the same double check as approval: the cached gate supplies the message, and
            // the fresh status is checked before saving.
            if (!BaslatilabilirMi)
            {
                SetError(SelectedPlan.Status == ProductionPlanStatus.Draft ? "Taslak plan başlatılamaz — önce onaylayın."
                    : "'" + DurumAdi(SelectedPlan.Status) + "' durumundaki plan başlatılamaz (yalnız Planlandı durumundaki plan başlatılır).");
                return;
            }
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }
            try
            {
                IsLoading = true; ClearError();
                await using var context = await _contextFactory.CreateDbContextAsync();
                var plan = await context.ProductionPlans.FindAsync(SelectedPlan.Id);
                if (plan == null) { await LoadDataAsync(); SetError("Plan bulunamadı — başka bir oturumda silinmiş olabilir."); return; }
                if (plan.Status != ProductionPlanStatus.Planned) { var bayat = "Plan bu arada '" + DurumAdi(plan.Status) + "' oldu — başlatılamaz."; await LoadDataAsync(); SetError(bayat); return; }
                plan.Status = ProductionPlanStatus.InProgress;
                // Uses the same "Issue" audit action as the automatic transition after order
                // release; only the description text tells the two apart.
                plan.ModifiedDate = DateTime.Now; plan.ModifiedBy = OturumKullaniciId(); context.Denetle("Uretim", "Issue", "ProductionPlans", plan.Id, $"Üretim planı yürütmeye alındı (elle başlatıldı): {plan.PlanNumber} — {plan.Name}", plan.PlanNumber, "INFO");
                await context.SaveChangesAsync();
                await LoadDataAsync(); SuccessMessage = "Plan başlatıldı";
            }
            catch (Exception ex) { SetError($"Başlatma hatası: {ex.Message}"); }
            finally { IsLoading = false; }
        }

        [RelayCommand(CanExecute = nameof(TamamlanabilirMi))]
        public async Task CompletePlanAsync()
        {
            if (SelectedPlan == null) return;
            if (!TamamlanabilirMi)
            {
                // A Planned plan is told to generate orders or start first, because completion
                // accepts only InProgress.
                SetError(SelectedPlan.Status == ProductionPlanStatus.Draft ? "Taslak plan tamamlanamaz — önce onaylayın."
                    : SelectedPlan.Status == ProductionPlanStatus.Planned ? "Plan henüz yürütmeye alınmadı — önce emirleri oluşturun (veya Başlat)."
                    : "'" + DurumAdi(SelectedPlan.Status) + "' durumundaki plan tamamlanamaz.");
                return;
            }
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }

            // Completion needs a confirmation through a warning dialog, and the message states
            // that this step cannot be undone from the list page.
            var onay = MessageBox.Show(
                $"'{SelectedPlan.PlanNumber}' planı TAMAMLANDI olarak kapatılacak.\n\nBu adım liste ekranından geri alınamaz. Devam edilsin mi?",
                "Planı Tamamla",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (onay != MessageBoxResult.Yes) return;
            try
            {
                IsLoading = true; ClearError();
                await using var context = await _contextFactory.CreateDbContextAsync();
                var plan = await context.ProductionPlans.FindAsync(SelectedPlan.Id);
                if (plan == null) { await LoadDataAsync(); SetError("Plan bulunamadı — başka bir oturumda silinmiş olabilir."); return; }
                if (plan.Status != ProductionPlanStatus.InProgress) { var bayat = "Plan bu arada '" + DurumAdi(plan.Status) + "' oldu — tamamlanamaz."; await LoadDataAsync(); SetError(bayat); return; }
                // Completed is not among the gate statuses, so none of the four status-gated
                // commands is available for the plan afterwards.
                plan.Status = ProductionPlanStatus.Completed;
                plan.ModifiedDate = DateTime.Now; plan.ModifiedBy = OturumKullaniciId(); context.Denetle("Uretim", "Complete", "ProductionPlans", plan.Id, $"Üretim planı tamamlandı: {plan.PlanNumber} — {plan.Name}", plan.PlanNumber, "INFO");
                await context.SaveChangesAsync();
                await LoadDataAsync(); SuccessMessage = "Plan tamamlandı";
            }
            catch (Exception ex) { SetError($"Tamamlama hatası: {ex.Message}"); }
            finally { IsLoading = false; }
        }

        /// <summary>Seçili planı çoğaltır: yeni plan numarası, kaynağın süresi kadar
        /// ileri kaydırılmış tarihler, durum Taslak; kalemlerde üretim/paketleme emir
        /// bağı kopyalanmaz.</summary>
        [RelayCommand]
        public async Task ClonePlanAsync()
        {
            if (SelectedPlan == null) { SetError("Önce çoğaltılacak planı seçin."); return; }
            if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Planı Yönet)."); return; }

            var kaynakId = SelectedPlan.Id;
            try
            {
                IsLoading = true; ClearError();
                await using var context = await _contextFactory.CreateDbContextAsync();

                // The source is read untracked together with all its lines, including deleted and
                // inactive ones, which are filtered out below.
                var kaynak = await context.ProductionPlans.AsNoTracking()
                    .Include(p => p.Details).FirstOrDefaultAsync(p => p.Id == kaynakId);
                if (kaynak == null) { SetError("Çoğaltılacak plan bulunamadı (silinmiş olabilir)."); return; }

                // Tarihleri kaynağın süresi kadar ileri kaydır (dönem yinelemesi).
                var kaydirma = (int)(kaynak.PlanEndDate.Date - kaynak.PlanStartDate.Date).TotalDays + 1;
                // The shift is the source's inclusive length in days, counting dates only: a plan
                // from a Monday to the following Sunday gives 6 plus 1, so the copy starts on the
                // next Monday. An end date before the start gives zero or less and is raised to 1.
                if (kaydirma < 1) kaydirma = 1;
                var simdi = DateTime.Now;
                var kullanici = OturumKullaniciId();

                // The number is built from the current date and time to the second; StartsWith
                // fetches any plans already using it, with or without a suffix.
                var yeniNumara = $"PLN-{simdi:yyyyMMdd}-{simdi:HHmmss}";
                var cakismalar = await context.ProductionPlans
                    .Where(p => p.PlanNumber.StartsWith(yeniNumara))
                    .Select(p => p.PlanNumber).ToListAsync();
                // On a clash, suffixes -1 up to -99 are tried in order: if the base number and -1
                // both exist, -2 is used, and if every suffix through -99 is taken the clone is
                // abandoned.
                if (cakismalar.Contains(yeniNumara))
                {
                    var taban = 1; while (cakismalar.Contains($"{yeniNumara}-{taban}") && taban < 100) taban++;
                    if (taban >= 100) { SetError("Yeni plan numarası üretilemedi — birkaç saniye sonra tekrar deneyin."); return; }
                    yeniNumara = $"{yeniNumara}-{taban}";
                }

                var yeniBaslangic = kaynak.PlanStartDate.AddDays(kaydirma);
                var yeniBitis = kaynak.PlanEndDate.AddDays(kaydirma);
                int yeniPlanId;
                // The plan insert, its lines and the totals are committed together; if anything
                // throws before CommitAsync, the transaction is disposed without a commit and
                // nothing is kept.
                var tx = await context.Database.BeginTransactionAsync();
                try
                {
                    // Year always follows the new start date. Week (through HaftaYil) and Month
                    // are recomputed from the new start only when the source had them. Approval
                    // data is reset, so the copy has to be approved again.
                    var kopya = new ProductionPlan
                    {
                        PlanNumber = yeniNumara,
                        Name = kaynak.Name + " (kopya)",
                        Description = kaynak.Description,
                        Type = kaynak.Type,
                        Status = ProductionPlanStatus.Draft,
                        PlanStartDate = yeniBaslangic,
                        PlanEndDate = yeniBitis,
                        Year = yeniBaslangic.Year,
                        Week = kaynak.Week == null ? null : HaftaYil(yeniBaslangic),
                        Month = kaynak.Month == null ? null : yeniBaslangic.Month,
                        PlannedById = kullanici,
                        PlannedAt = simdi,
                        ApprovedById = null,
                        ApprovedAt = null,
                        ApprovalNotes = null, // ret bağlamı kopyaya taşınmaz
                        SafetyStock = kaynak.SafetyStock,
                        LeadTimeDays = kaynak.LeadTimeDays,
                        ConsiderCurrentStock = kaynak.ConsiderCurrentStock,
                        TotalCapacityRequired = kaynak.TotalCapacityRequired,
                        Notes = kaynak.Notes,
                        IsActive = true,
                        CreatedDate = simdi,
                        CreatedBy = kullanici
                    };
                    context.ProductionPlans.Add(kopya);
                    // This first save assigns kopya.Id, which the lines below need as their
                    // foreign key.
                    await context.SaveChangesAsync(); // Id için

                    var kaynakKalemler = kaynak.Details.Where(d => !d.IsDeleted && d.IsActive).OrderBy(d => d.LineNumber).ToList();
                    int satir = 1;
                    foreach (var k in kaynakKalemler)
                    {
                        context.ProductionPlanDetails.Add(new ProductionPlanDetail
                        {
                            ProductionPlanId = kopya.Id,
                            LineNumber = satir++,
                            LineKind = k.LineKind,
                            BOMId = k.BOMId,
                            ProductId = k.ProductId,
                            DemandQuantity = k.DemandQuantity,
                            PlannedQuantity = k.PlannedQuantity,
                            CurrentStock = k.CurrentStock,
                            SafetyStock = k.SafetyStock,
                            NetRequirement = k.NetRequirement,
                            UnitId = k.UnitId,
                            ShiftId = k.ShiftId,
                            PlannedStartDate = k.PlannedStartDate.AddDays(kaydirma),
                            PlannedEndDate = k.PlannedEndDate.AddDays(kaydirma),
                            Priority = k.Priority,
                            WorkCenterId = k.WorkCenterId,
                            ProductionLineId = k.ProductionLineId,
                            RoutingId = k.RoutingId,
                            RequiredCapacity = k.RequiredCapacity,
                            SetupTime = k.SetupTime,
                            RunTime = k.RunTime,
                            Notes = k.Notes,
                            // Kopyada emir bağı YOK — üretilen emirlerin plan kalemlerine
                            // iki kez bağlanmasını önler.
                            ProductionOrderId = null,
                            PackagingOrderId = null,
                            IsReleased = false,
                            ReleasedAt = null,
                            IsConfirmed = false,
                            IsActive = true,
                            CreatedDate = simdi,
                            CreatedBy = kullanici
                        });
                    }
                    // The totals are recomputed from the copied lines rather than taken from the
                    // source plan's stored totals.
                    kopya.TotalItems = kaynakKalemler.Count;
                    kopya.TotalPlannedQuantity = kaynakKalemler.Sum(d => d.PlannedQuantity);
                    context.Denetle("Uretim", "Create", "ProductionPlans", kopya.Id,
                        $"Üretim planı çoğaltıldı: {kaynak.PlanNumber} → {yeniNumara} ({kaynakKalemler.Count} kalem, Taslak)",
                        yeniNumara, "INFO");
                    await context.SaveChangesAsync();
                    await tx.CommitAsync();
                    yeniPlanId = kopya.Id;
                }
                finally
                {
                    if (tx != null) await tx.DisposeAsync();
                }

                // Setting the remembered Id before the reload makes the copy the selection,
                // provided it passes the current filters.
                _sonSecilenPlanId = yeniPlanId;
                await LoadDataAsync();
                // The copy's dates lie one period later, so they can fall outside the date window;
                // in that case the message asks the user to widen the filter.
                var geldiMi = Plans.Any(p => p.Id == yeniPlanId);
                SuccessMessage = geldiMi
                    ? $"Plan çoğaltıldı: {yeniNumara} (Taslak)"
                    : $"Plan çoğaltıldı: {yeniNumara} (Taslak) — geçerli tarih aralığının dışında, filtreyi genişletin.";
            }
            catch (Exception ex)
            {
                SetError($"Plan çoğaltma hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Yılın hafta numarası (hafta pazartesi başlar, yılın ilk günü ilk haftadadır).</summary>
        private static int HaftaYil(DateTime date) =>
            System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                date, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);

        [RelayCommand]
        private async Task SetViewMode(string mode)
        {
            // Any string other than "Calendar" or "Shift", including null, selects the list view.
            ViewMode = mode switch
            {
                "Calendar" => PlanViewMode.Calendar,
                "Shift" => PlanViewMode.Shift,
                _ => PlanViewMode.List
            };
            // Takvim AY, vardiya GÜN gösterir — liste dışı görünümlerde veri yenilenir.
            if (ViewMode != PlanViewMode.List)
                await RefreshScheduleAsync();
        }

        /// <summary>Takvim ayı geri/ileri/bu ay gezinmesi.</summary>
        [RelayCommand]
        private async Task PreviousMonth()
        {
            // Month navigation reloads the data, because the loaded date range depends on the
            // visible grid.
            CalendarMonth = CalendarMonth.AddMonths(-1);
            await RefreshScheduleAsync();
        }

        [RelayCommand]
        private async Task NextMonth()
        {
            CalendarMonth = CalendarMonth.AddMonths(1);
            await RefreshScheduleAsync();
        }

        [RelayCommand]
        private async Task ThisMonth()
        {
            CalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            await RefreshScheduleAsync();
        }

        /// <summary>Vardiya timeline'ı gün gezinmesi — takvim ay navigasyonunun aynısı.</summary>
        [RelayCommand]
        private async Task PreviousShiftDay()
        {
            // Changing the day reloads as well, because the loaded range is widened to include
            // ShiftDay when it lies outside the grid.
            ShiftDay = ShiftDay.AddDays(-1);
            await RefreshScheduleAsync();
        }

        [RelayCommand]
        private async Task NextShiftDay()
        {
            ShiftDay = ShiftDay.AddDays(1);
            await RefreshScheduleAsync();
        }

        [RelayCommand]
        private async Task TodayShift()
        {
            ShiftDay = DateTime.Today;
            await RefreshScheduleAsync();
        }

        /// <summary>
        /// Month and day titles use Turkish month and weekday names regardless of the current
        /// culture.
        /// </summary>
        public string PeriodTitle => CalendarMonth.ToString("MMMM yyyy", new System.Globalization.CultureInfo("tr-TR"));
        public string ShiftDayTitle => ShiftDay.ToString("dd MMMM yyyy, dddd", new System.Globalization.CultureInfo("tr-TR"));

        /// <summary>Vardiya başlığı: tanımlı vardiyanın adı, harfi ve saat aralığı; tanım yoksa varsayılan ad.</summary>
        private string FormatShiftLabel(char letter, string fallback)
        {
            // Without a definition for the letter, the label is the fallback name plus the letter,
            // such as "Gece (C)"; with one, the definition's name (or the fallback when it is
            // blank) is followed by its start and end times.
            var vardiya = ScheduleShifts.FirstOrDefault(x => x.ShiftLetter == letter);
            if (vardiya == null) return $"{fallback} ({letter})";
            var ad = string.IsNullOrWhiteSpace(vardiya.ShiftName) ? fallback : vardiya.ShiftName;
            return $"{ad} ({letter}) · {vardiya.StartTime:hh\\:mm}-{vardiya.EndTime:hh\\:mm}";
        }

        /// <summary>Takvim gün hücresinden emir seçimi — Detay alanında görünür.</summary>
        [RelayCommand]
        private void SelectScheduleItem(ScheduleItem? item)
        {
            // The item comes from the grid, so it remains one of the instances in
            // _allScheduleItems until the next refresh.
            SelectedScheduleItem = item;
        }

        /// <summary>Seçili emri verilen harfteki vardiyaya atar; harf boş ya da "-" ise
        /// vardiya kaldırılır (Vardiya Atanmamışlar kolonuna geri düşer).</summary>
        [RelayCommand]
        private async Task AssignShift(string? letter)
        {
            ScheduleMessage = null;
            if (SelectedScheduleItem == null) { ScheduleMessage = "Önce bir emir seçin."; return; }

            int? targetShiftId = null;
            // Null, blank or "-" all clear the shift; any other value must equal a loaded shift
            // letter written as a one-character string, such as "A".
            if (!string.IsNullOrWhiteSpace(letter) && letter != "-")
            {
                var s = ScheduleShifts.FirstOrDefault(x => x.ShiftLetter.ToString() == letter);
                if (s == null) { ScheduleMessage = $"'{letter}' vardiyası bulunamadı."; return; }
                targetShiftId = s.Id;
            }

            var item = SelectedScheduleItem;
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // RefType decides which table is updated: "ProductionOrder" and "PlanDetail" go to
                // their own tables, and anything else is treated as a packaging order.
                if (item.RefType == "ProductionOrder")
                {
                    var emir = await context.ProductionOrders.FirstOrDefaultAsync(o => o.Id == item.RefId);
                    if (emir != null)
                    {
                        emir.ShiftId = targetShiftId;
                        await context.SaveChangesAsync();
                    }
                }
                else if (item.RefType == "PlanDetail")
                {
                    // Emri henüz üretilmemiş plan kalemi — kalemin kendisi güncellenir.
                    var kalem = await context.ProductionPlanDetails.FirstOrDefaultAsync(d => d.Id == item.RefId);
                    if (kalem != null)
                    {
                        kalem.ShiftId = targetShiftId;
                        await context.SaveChangesAsync();
                    }
                }
                else
                {
                    var paketleme = await context.PackagingOrders.FirstOrDefaultAsync(o => o.Id == item.RefId);
                    if (paketleme != null)
                    {
                        paketleme.ShiftId = targetShiftId;
                        await context.SaveChangesAsync();
                    }
                }
                ScheduleMessage = targetShiftId == null
                    ? $"{item.OrderNumber} vardiyası kaldırıldı."
                    : $"{item.OrderNumber} → {letter} vardiyasına atandı.";
                // The refresh reloads every item, so the moved item shows up in its new column and
                // the selection is found again by type and Id.
                await RefreshScheduleAsync();
            }
            catch (Exception ex)
            {
                ScheduleMessage = $"Vardiya atanamadı: {ex.Message}";
            }
        }

        [RelayCommand]
        private Task RefreshSchedule() => RefreshScheduleAsync();

        /// <summary>
        /// Loads the items of the visible calendar grid (and the shift day): production orders,
        /// packaging orders and plan lines with no order yet, each on its planned start day; then
        /// rebuilds the calendar and the shift columns.
        /// </summary>
        private async Task RefreshScheduleAsync()
        {
            try
            {
                // The loaded range covers the 42-day grid and is stretched to include ShiftDay,
                // with an exclusive upper bound. If ShiftDay falls before the grid's first Monday,
                // loading starts at ShiftDay; if it falls on or after the first day past the grid,
                // loading ends at the day after ShiftDay.
                var ilk = FirstVisibleCalendarDay();
                var from = ShiftDay.Date < ilk ? ShiftDay.Date : ilk;
                var son = ilk.AddDays(42);
                var to = ShiftDay.Date >= son ? ShiftDay.Date.AddDays(1) : son;

                await using var context = await _contextFactory.CreateDbContextAsync();
                // Shift definitions are reloaded on every refresh, so the labels and the column
                // mapping follow the current active definitions.
                ScheduleShifts = new ObservableCollection<ShiftDefinition>(await context.ShiftDefinitions
                    .AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.ShiftLetter).ToListAsync());

                // Deleted and cancelled orders are left out, and each item is placed on the date
                // part of its planned start.
                var emirler = await context.ProductionOrders.AsNoTracking()
                    .Where(o => !o.IsDeleted && o.Status != CYRIVIA.Domain.Enums.ProductionStatus.Cancelled
                                && o.PlannedStartDate >= from && o.PlannedStartDate < to)
                    .Select(o => new ScheduleItem
                    {
                        RefType = "ProductionOrder", RefId = o.Id, OrderNumber = o.OrderNumber,
                        ProductName = o.Product!.ProductName ?? "", Quantity = o.PlannedQuantity,
                        PlannedDate = o.PlannedStartDate.Date, ShiftId = o.ShiftId, IsProduction = true,
                        StatusText = o.Status.ToString()
                    }).ToListAsync();
                // Packaging orders without a planned start fail the range test and are never
                // loaded, so the .Value below is only read for rows that have a date.
                var paketler = await context.PackagingOrders.AsNoTracking()
                    .Where(o => !o.IsDeleted && o.Status != PackagingOrderStatus.Cancelled
                                && o.PlannedStartDate >= from && o.PlannedStartDate < to)
                    .Select(o => new ScheduleItem
                    {
                        RefType = "PackagingOrder", RefId = o.Id, OrderNumber = o.OrderNumber,
                        ProductName = o.SourceProduct.ProductName ?? "", Quantity = o.PlannedSourceQuantity,
                        PlannedDate = o.PlannedStartDate!.Value.Date, ShiftId = o.ShiftId, IsProduction = false,
                        StatusText = o.Status.ToString()
                    }).ToListAsync();
                // Only plan lines with no production or packaging order link are shown, so a line
                // never appears beside the order created from it. Each line is labelled with the
                // plan number, a slash and the line number, and carries the line's own ShiftId.
                var kalemler = await context.ProductionPlanDetails.AsNoTracking()
                    .Where(d => !d.IsDeleted && d.IsActive && d.ProductionOrderId == null && d.PackagingOrderId == null
                                && d.PlannedStartDate >= from && d.PlannedStartDate < to)
                    .Select(d => new ScheduleItem
                    {
                        RefType = "PlanDetail", RefId = d.Id, OrderNumber = d.ProductionPlan.PlanNumber + "/" + d.LineNumber.ToString(),
                        ProductName = d.Product.ProductName ?? "", Quantity = d.PlannedQuantity,
                        PlannedDate = d.PlannedStartDate.Date, ShiftId = d.ShiftId, IsProduction = d.LineKind == 1,
                        StatusText = "Plan"
                    }).ToListAsync();

                // Replaced in full; the label, grid and lane rebuilds below all read from this
                // list and from ScheduleShifts.
                _allScheduleItems.Clear();
                _allScheduleItems.AddRange(emirler.Concat(paketler).Concat(kalemler));
                MorningShiftLabel = FormatShiftLabel('A', "Sabah");
                EveningShiftLabel = FormatShiftLabel('B', "Akşam");
                NightShiftLabel = FormatShiftLabel('C', "Gece");
                RebuildCalendar();
                RebuildShiftLanes();
                // The selection is found again among the new items, or dropped.
                SelectedScheduleItem = SelectedScheduleItem == null ? null
                    : _allScheduleItems.FirstOrDefault(i => i.RefType == SelectedScheduleItem.RefType && i.RefId == SelectedScheduleItem.RefId);
            }
            catch (Exception ex)
            {
                // Failures go to ScheduleMessage rather than the page error, so the list view's
                // error state stays untouched.
                ScheduleMessage = $"Takvim yüklenemedi: {ex.Message}";
            }
        }

        /// <summary>Takvim ızgarasının ilk günü: ayın ilk gününün haftasının pazartesisi.</summary>
        private DateTime FirstVisibleCalendarDay()
        {
            // Normalizes to the first of the month, even if CalendarMonth carries a later day.
            var ayBasi = new DateTime(CalendarMonth.Year, CalendarMonth.Month, 1);
            // Converts the Sunday-first DayOfWeek numbering to days since Monday: a month starting
            // on Wednesday (3) goes back (3+6)%7 = 2 days, and one starting on Sunday (0) goes
            // back 6.
            int geri = ((int)ayBasi.DayOfWeek + 6) % 7;
            return ayBasi.AddDays(-geri);
        }

        /// <summary>6 haftalık (42 gün) takvim ızgarası; her gün o güne planlanmış kalemleri taşır.</summary>
        private void RebuildCalendar()
        {
            // Six weeks from that Monday always cover the whole month, since a month has at most
            // 31 days and the offset before it is at most 6.
            var hucreler = new ObservableCollection<CalendarDayCell>();
            var ilkGun = FirstVisibleCalendarDay();
            for (int i = 0; i < 42; i++)
            {
                var day = ilkGun.AddDays(i);
                // IsCurrentMonth compares only the month number, which is enough inside a 42-day
                // window.
                var hucre = new CalendarDayCell
                {
                    Date = day,
                    DayNumber = day.Day,
                    IsToday = day.Date == DateTime.Today,
                    IsCurrentMonth = day.Month == CalendarMonth.Month
                };
                // Within a day, production items come first (true sorts before false in descending
                // order), followed by the rest in order-number order.
                foreach (var kalem in _allScheduleItems
                    .Where(s => s.PlannedDate == day.Date)
                    .OrderByDescending(s => s.IsProduction)
                    .ThenBy(s => s.OrderNumber))
                {
                    hucre.Items.Add(kalem);
                }
                hucreler.Add(hucre);
            }
            // A new collection is assigned, so the view receives a single replacement
            // notification.
            CalendarDays = hucreler;
        }

        /// <summary>Seçili günün kalemlerini A/B/C vardiya kolonlarına ve atanmamışlara dağıtır.</summary>
        private void RebuildShiftLanes()
        {
            // A letter without an active definition gives a null Id; that column then stays empty,
            // and items with any shift go to the unassigned list unless they match another letter.
            int? VardiyaId(char letter) => ScheduleShifts.FirstOrDefault(s => s.ShiftLetter == letter)?.Id;
            var aId = VardiyaId('A');
            var bId = VardiyaId('B');
            var cId = VardiyaId('C');

            var gununKalemleri = _allScheduleItems
                .Where(s => s.PlannedDate == ShiftDay.Date)
                .OrderByDescending(s => s.IsProduction)
                .ThenBy(s => s.OrderNumber)
                .ToList();

            // If A maps to Id 5, an item with ShiftId 9 from a definition with some other letter
            // appears in none of the three columns.
            ShiftMorningItems = new ObservableCollection<ScheduleItem>(gununKalemleri.Where(s => s.ShiftId.HasValue && s.ShiftId == aId));
            ShiftEveningItems = new ObservableCollection<ScheduleItem>(gununKalemleri.Where(s => s.ShiftId.HasValue && s.ShiftId == bId));
            ShiftNightItems = new ObservableCollection<ScheduleItem>(gununKalemleri.Where(s => s.ShiftId.HasValue && s.ShiftId == cId));
            // Takes items with no shift and items whose shift is not the A, B or C definition, so
            // every item of the day lands in exactly one of the four lists.
            ShiftUnassignedItems = new ObservableCollection<ScheduleItem>(gununKalemleri.Where(s =>
                !s.ShiftId.HasValue || (s.ShiftId != aId && s.ShiftId != bId && s.ShiftId != cId)));
        }

        private static string GetEnumDescription(Enum value)
        {
            // Reads the DescriptionAttribute of the enum field by reflection; a value without the
            // attribute, or one that is not a named member (such as a combined flag value), falls
            // back to ToString().
            var alan = value.GetType().GetField(value.ToString());
            var attr = alan == null ? null : System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>(alan);
            return attr?.Description ?? value.ToString();
        }

        partial void OnSelectedPlanChanged(ProductionPlan? value)
        {
            if (value != null)
            {
                // Stores the Id so the next LoadPlansAsync can reselect the same plan; it is not
                // cleared when the selection becomes null.
                _sonSecilenPlanId = value.Id;
                // The lines come from the Details already included by LoadPlansAsync, with deleted
                // and inactive lines removed and the rest ordered by line number.
                PlanDetails = new ObservableCollection<ProductionPlanDetail>(
                    value.Details.Where(d => !d.IsDeleted && d.IsActive).OrderBy(d => d.LineNumber));
            }
            else
            {
                // Cleared in place rather than replaced.
                PlanDetails.Clear();
            }
            DurumKapilariniBildir();
        }
    }
}
