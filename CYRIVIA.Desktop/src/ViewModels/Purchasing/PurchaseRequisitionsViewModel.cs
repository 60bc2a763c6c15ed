/*
 * Backs the purchase requisition list page: it filters, pages and counts requisitions and runs the
 * per-row actions (submit, approve, reject, convert to order, delete, quote link, navigation).
 * Every database read opens its own short-lived context from the factory without tracking, so
 * Requisitions holds detached snapshots that are replaced wholesale on each reload. Search,
 * refresh, date presets and clearing filters reset to page 1 and run LoadDataAsync then
 * LoadStatisticsAsync, while the paging commands reload only the list. Actions that change a
 * requisition first check the selected row's status, then hand the change to a service or the
 * context, and most reload list and statistics before posting a success or error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Purchasing
{
    public partial class PurchaseRequisitionsViewModel : PageViewModel
    {
        /// <summary>
        /// The factory is used instead of a shared context: each command creates and disposes its
        /// own context, so overlapping async loads never share one context's change tracker.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly MainViewModel _mainViewModel;
        private readonly IRequisitionApprovalService _approvalService;
        private readonly IRequisitionOrderConversionService _conversionService;
        private readonly IQuoteRequestLinkService _linkService;
        private readonly IAuthService _authService;
        private readonly IAuthorizationService _authorizationService;

        /// <summary>
        /// This code also feeds CanUserApprove, so approve, reject and convert-to-order all check
        /// the approve flag on this same view permission.
        /// </summary>
        public override string RequiredPermissionCode => "PURCH.REQUISITIONS.VIEW";

        [ObservableProperty]
        private ObservableCollection<PurchaseRequisition> _requisitions = new();

        [ObservableProperty]
        private PurchaseRequisition? _selectedRequisition;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string? _successMessage;

        // _isSettingDatePreset: tarihler toplu ayarlanırken iki setter da SearchAsync'i tetiklemesin diye.
        private bool _isSettingDatePreset;

        [ObservableProperty]
        private RequisitionStatus? _selectedStatus;

        [ObservableProperty]
        private RequisitionPriority? _selectedPriority;

        [ObservableProperty]
        private int? _selectedDepartmentId;

        [ObservableProperty]
        private DateTime? _startDate;

        [ObservableProperty]
        private DateTime? _endDate;

        /// <summary>
        /// Builds the filter chip text from whichever ends are set; with both set, only the end
        /// date shows the year, and with neither set it reads as all dates.
        /// </summary>
        public string DateRangeLabel
        {
            get
            {
                if (!StartDate.HasValue && !EndDate.HasValue) return "Tüm Tarihler";
                if (StartDate.HasValue && EndDate.HasValue)
                    return $"{StartDate.Value:dd MMM} — {EndDate.Value:dd MMM yyyy}";
                if (StartDate.HasValue)
                    return $"{StartDate.Value:dd MMM yyyy}'den itibaren";
                return $"{EndDate!.Value:dd MMM yyyy}'e kadar";
            }
        }

        // Hangi "Bugün/Bu Hafta/Bu Ay/Son 30 Gün" ön ayarı şu anki aralıkla eşleşiyor —
        // eşleşmiyorsa boş (filtre listesinde hiçbir preset parlamaz).
        public string ActiveDatePreset
        {
            get
            {
                // "All" is returned only when both ends are null, matching what the "All" preset
                // sets.
                if (!StartDate.HasValue && !EndDate.HasValue) return "All";
                var today = DateTime.Today;
                var thisWeekStart = CYRIVIA.Desktop.Helpers.TarihAraligi.HaftaBasi();
                if (StartDate == today && EndDate == today) return "Today";
                // Two end dates count as this week: weekStart+6 (set by the ThisWeek preset) and
                // TarihAraligi.Bugun() (set by InitializeAsync and ClearFiltersAsync), so the
                // default range also highlights the ThisWeek button.
                if (StartDate == thisWeekStart && (EndDate == thisWeekStart.AddDays(6) || EndDate == CYRIVIA.Desktop.Helpers.TarihAraligi.Bugun())) return "ThisWeek";
                // First of the month to the day before the next month's first, e.g. for February
                // in a non-leap year, 1 Feb to 28 Feb; this must stay identical to the ThisMonth
                // branch of SetDatePresetAsync or the button will not highlight.
                if (StartDate == new DateTime(today.Year, today.Month, 1) && EndDate == new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1)) return "ThisMonth";
                // Today minus 29 days through today covers 30 calendar days inclusive, matching
                // the Last30 preset.
                if (StartDate == today.AddDays(-29) && EndDate == today) return "Last30";
                return "";
            }
        }

        /// <summary>
        /// Each access builds a fresh array holding every defined enum value, suitable as a filter
        /// item source.
        /// </summary>
        public RequisitionStatus[] Statuses => Enum.GetValues<RequisitionStatus>();
        public RequisitionPriority[] Priorities => Enum.GetValues<RequisitionPriority>();

        [ObservableProperty]
        private ObservableCollection<Department> _departmentFilters = new();

        /// <summary>
        /// One-based page number; LoadDataAsync clamps it down to TotalPages when filters shrink
        /// the result.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _pageSize = 100;

        [ObservableProperty]
        private int _totalPages;

        [ObservableProperty]
        private int _totalCount;

        // Statistics
        [ObservableProperty]
        private int _totalRequisitions;

        [ObservableProperty]
        private int _pendingRequisitions;

        [ObservableProperty]
        private int _approvedRequisitions;

        [ObservableProperty]
        private int _rejectedRequisitions;

        /// <summary>
        /// Computed from the collection, so it raises no change event by itself; LoadDataAsync
        /// raises it explicitly after replacing Requisitions.
        /// </summary>
        public bool IsEmpty => Requisitions.Count == 0;

        public PurchaseRequisitionsViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            MainViewModel mainViewModel,
            IRequisitionApprovalService approvalService,
            IRequisitionOrderConversionService conversionService,
            IQuoteRequestLinkService linkService,
            IAuthService authService,
            IAuthorizationService authorizationService)
            : base("Satınalma Talepleri", "Departman satınalma talepleri", "ClipboardText")
        {
            _contextFactory = contextFactory;
            _mainViewModel = mainViewModel;
            _approvalService = approvalService;
            _conversionService = conversionService;
            _linkService = linkService;
            _authService = authService;
            _authorizationService = authorizationService;
        }

        /// <summary>
        /// Returns 0 when no user is signed in; the approval service receives that 0 as the acting
        /// user id.
        /// </summary>
        private int OturumKullaniciId() => _authService.CurrentUser?.Id ?? 0;

        /// <summary>The signed-in user holds the approve flag on the requisition permission.</summary>
        private bool CanUserApprove => _authorizationService.CanApprove(RequiredPermissionCode);

        /// <summary>
        /// Sets the default range with the suppress flag on, so the two date setters do not each
        /// start a SearchAsync; the single load that follows then runs list and statistics once.
        /// </summary>
        public async Task InitializeAsync()
        {
            _isSettingDatePreset = true;
            StartDate = CYRIVIA.Desktop.Helpers.TarihAraligi.HaftaBasi();
            EndDate = CYRIVIA.Desktop.Helpers.TarihAraligi.Bugun();
            _isSettingDatePreset = false;

            await LoadDataAsync();
            await LoadStatisticsAsync();
            // Marked only after both loads have been awaited, even if either one reported an
            // error.
            IsDataInitialized = true;
        }

        /// <summary>
        /// Talepleri arama metni, durum, öncelik, departman ve tarih aralığına göre süzer ve
        /// geçerli sayfayı yükler.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Departments are fetched once, on the first load, and the collection is replaced
                // rather than filled so the bound filter list refreshes; later loads reuse it.
                if (DepartmentFilters.Count == 0)
                    DepartmentFilters = new ObservableCollection<Department>(
                        await context.Set<Department>().AsNoTracking().OrderBy(d => d.DepartmentName).ToListAsync());

                // Include brings each requisition's Department so the grid can show its name from
                // the detached snapshot.
                var query = context.PurchaseRequisitions.AsNoTracking().Include(r => r.Department).AsQueryable();
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    var s = SearchText.Trim();
                    // Matches the trimmed text as a substring of the number or the purpose; a null
                    // purpose is treated as empty so the comparison does not fail.
                    query = query.Where(r => r.RequisitionNumber.Contains(s) || (r.Purpose ?? "").Contains(s));
                }
                if (SelectedStatus is { } status) query = query.Where(r => r.Status == status);
                if (SelectedPriority is { } priority) query = query.Where(r => r.Priority == priority);
                if (SelectedDepartmentId is { } departmentId) query = query.Where(r => r.DepartmentId == departmentId);
                // The start bound is cut to midnight, so a start carrying a time still includes
                // the whole first day.
                if (StartDate is { } start) query = query.Where(r => r.RequisitionDate >= start.Date);
                // The end bound is exclusive at the next midnight: an end of 15 March keeps every
                // row before 16 March 00:00, including rows later in the day on the 15th.
                if (EndDate is { } end) query = query.Where(r => r.RequisitionDate < end.Date.AddDays(1));

                // Counted before paging so the page count reflects all filtered rows, not just the
                // loaded page.
                TotalCount = await query.CountAsync();
                // With PageSize 100, 250 rows give ceil(2.5) = 3 pages; 0 rows still give 1 page,
                // so CurrentPage never clamps to 0.
                TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
                // Keeps the page in range when a narrower filter leaves fewer pages, e.g. page 5
                // of a result that now has only 2 pages becomes page 2.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                // Newest first, with Id as a tie-breaker so rows sharing a date keep a stable
                // order across pages; page 3 skips 200 rows and takes the next 100.
                var page = await query.OrderByDescending(r => r.RequisitionDate).ThenByDescending(r => r.Id)
                    .Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync();
                Requisitions = new ObservableCollection<PurchaseRequisition>(page);
                // Needed because IsEmpty depends on the collection and has no generated
                // notification of its own.
                OnPropertyChanged(nameof(IsEmpty));
            }
            catch (Exception ex)
            {
                // On failure the previous page and counts stay as they were; only the error text
                // changes.
                SetError("Talepler yüklenemedi: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task LoadStatisticsAsync()
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();

                // Statistics honour only the date range: search text, status, priority and
                // department filters do not affect these counts.
                var statsQuery = context.PurchaseRequisitions.AsNoTracking().AsQueryable();

                // Unlike the list query, the start value is used without cutting to midnight, so
                // the two queries agree only when StartDate carries no time part.
                if (StartDate.HasValue)
                {
                    var startDate = StartDate.Value;
                    statsQuery = statsQuery.Where(r => r.RequisitionDate >= startDate);
                }
                if (EndDate.HasValue)
                {
                    // Same exclusive next-midnight bound as the list query, so a one-day range
                    // counts that whole day.
                    var endExclusive = EndDate.Value.Date.AddDays(1);
                    statsQuery = statsQuery.Where(r => r.RequisitionDate < endExclusive);
                }

                // Four separate count queries run one after another; "pending" means requisitions
                // in Submitted status.
                TotalRequisitions = await statsQuery.CountAsync();
                PendingRequisitions = await statsQuery.CountAsync(r => r.Status == RequisitionStatus.Submitted);
                ApprovedRequisitions = await statsQuery.CountAsync(r => r.Status == RequisitionStatus.Approved);
                RejectedRequisitions = await statsQuery.CountAsync(r => r.Status == RequisitionStatus.Rejected);
            }
            catch
            {
                // Ignore statistics loading errors
            }
        }

        /// <summary>
        /// Each date change refreshes both derived labels; outside a bulk set it also starts a
        /// search that runs on its own, and any exception it throws is not awaited here.
        /// </summary>
        partial void OnStartDateChanged(DateTime? value) { OnPropertyChanged(nameof(DateRangeLabel)); OnPropertyChanged(nameof(ActiveDatePreset)); if (!_isSettingDatePreset) _ = SearchAsync(); }
        partial void OnEndDateChanged(DateTime? value) { OnPropertyChanged(nameof(DateRangeLabel)); OnPropertyChanged(nameof(ActiveDatePreset)); if (!_isSettingDatePreset) _ = SearchAsync(); }

        // "Bugün/Bu Hafta/Bu Ay/Son 30 Gün" ön ayar butonları.
        [RelayCommand]
        private async Task SetDatePresetAsync(string? preset)
        {
            _isSettingDatePreset = true;
            var today = DateTime.Today;
            // An unknown or null preset matches no case, so the dates stay unchanged, but the
            // method still resets to page 1 and reloads.
            switch (preset)
            {
                case "Today":
                    StartDate = today;
                    EndDate = today;
                    break;
                case "ThisWeek":
                    var weekStart = CYRIVIA.Desktop.Helpers.TarihAraligi.HaftaBasi();
                    StartDate = weekStart;
                    // Ends at weekStart+6 even when those days are still ahead; ActiveDatePreset
                    // accepts this end as well as today's date.
                    EndDate = weekStart.AddDays(6);
                    break;
                case "ThisMonth":
                    StartDate = new DateTime(today.Year, today.Month, 1);
                    EndDate = new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
                    break;
                case "Last30":
                    StartDate = today.AddDays(-29);
                    EndDate = today;
                    break;
                case "All":
                    StartDate = null;
                    EndDate = null;
                    break;
            }
            // The flag is cleared before the explicit notifications so that later user edits of a
            // date trigger searches again.
            _isSettingDatePreset = false;
            OnPropertyChanged(nameof(DateRangeLabel));
            OnPropertyChanged(nameof(ActiveDatePreset));
            // Page reset is needed because the new range can have fewer pages; this reload
            // replaces the searches the setters would otherwise have started.
            CurrentPage = 1;
            await LoadDataAsync();
            await LoadStatisticsAsync();
        }

        /// <summary>
        /// Called from the date setters too; unlike the paging commands it also refreshes the
        /// statistics.
        /// </summary>
        [RelayCommand]
        private async Task SearchAsync()
        {
            CurrentPage = 1;
            await LoadDataAsync();
            await LoadStatisticsAsync();
        }

        /// <summary>
        /// Each paging command reloads only when the page actually changes, and never touches the
        /// statistics, which do not depend on the page.
        /// </summary>
        [RelayCommand]
        private async Task FirstPageAsync()
        {
            if (CurrentPage != 1)
            {
                CurrentPage = 1;
                await LoadDataAsync();
            }
        }

        [RelayCommand]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await LoadDataAsync();
            }
        }

        [RelayCommand]
        private async Task NextPageAsync()
        {
            // TotalPages comes from the last load, so the bound reflects the filters as they were
            // when it ran.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                await LoadDataAsync();
            }
        }

        [RelayCommand]
        private async Task LastPageAsync()
        {
            // TotalPages is at least 1 after any successful load; the > 0 check covers the state
            // before the first load, when it is still 0.
            if (TotalPages > 0 && CurrentPage != TotalPages)
            {
                CurrentPage = TotalPages;
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// The view subscribes to perform the export; this view model only decides whether one may
        /// start.
        /// </summary>
        public event System.Action? ExportToExcelRequested;

        [RelayCommand]
        private void ExportToExcel()
        {
            // Checks only the loaded page, so with rows on other pages but none loaded here the
            // export is refused.
            if (Requisitions.Count == 0)
            {
                SetError("Dışa aktarılacak veri bulunamadı!");
                return;
            }
            ExportToExcelRequested?.Invoke();
        }

        [RelayCommand]
        private async Task ClearFiltersAsync()
        {
            // Every filter is reset under the suppress flag so the date setters do not start
            // searches; the dates return to the same default range InitializeAsync uses, not to
            // "All".
            _isSettingDatePreset = true;
            SearchText = string.Empty;
            SelectedStatus = null;
            SelectedPriority = null;
            SelectedDepartmentId = null;
            StartDate = CYRIVIA.Desktop.Helpers.TarihAraligi.HaftaBasi();
            EndDate = CYRIVIA.Desktop.Helpers.TarihAraligi.Bugun();
            _isSettingDatePreset = false;
            OnPropertyChanged(nameof(DateRangeLabel));
            OnPropertyChanged(nameof(ActiveDatePreset));

            CurrentPage = 1;
            await LoadDataAsync();
            await LoadStatisticsAsync();
        }

        [RelayCommand]
        private async Task NewRecordAsync()
        {
            // Each navigation command hands off to MainViewModel; the ones that need a row return
            // silently when nothing is selected.
            await _mainViewModel.NavigateToNewPurchaseRequisition();
        }

        [RelayCommand]
        private async Task EditRecordAsync()
        {
            if (SelectedRequisition == null)
            {
                return;
            }

            await _mainViewModel.NavigateToEditPurchaseRequisition(SelectedRequisition.Id);
        }

        [RelayCommand]
        private async Task OpenQuotationsAsync()
        {
            if (SelectedRequisition == null) return;

            await _mainViewModel.NavigateToQuotationsForRequisition(SelectedRequisition.Id, SelectedRequisition.RequisitionNumber);
        }

        [RelayCommand]
        private async Task AddQuotationAsync()
        {
            if (SelectedRequisition == null) return;

            await _mainViewModel.NavigateToNewPurchaseQuotation(SelectedRequisition.Id);
        }

        [RelayCommand]
        private async Task CompareQuotationsAsync()
        {
            if (SelectedRequisition == null) return;

            await _mainViewModel.NavigateToQuotationComparison(SelectedRequisition.Id);
        }

        [RelayCommand]
        private async Task GenerateQuoteLinkAsync()
        {
            if (SelectedRequisition == null) return;
            try
            {
                IsLoading = true;
                // Talebin TÜM kalemleri paylaşılır (7 gün).
                using var context = await _contextFactory.CreateDbContextAsync();
                // Collects the ids of every detail line of the requisition that is not
                // soft-deleted, so the link shares all of its lines.
                var satirIdleri = await context.PurchaseRequisitionDetails.AsNoTracking()
                    .Where(d => d.RequisitionId == SelectedRequisition.Id && !d.IsDeleted)
                    .Select(d => d.Id).ToListAsync();
                // A requisition with no live lines gets no link, and the finally block still
                // clears IsLoading.
                if (satirIdleri.Count == 0) { SetError("Talepte satır yok — link üretilemedi."); return; }

                // The 7 matches the seven-day validity the dialog text describes; the optional
                // arguments are passed as null and the link is recorded against the signed-in
                // user's id, if any.
                var link = await _linkService.CreateAsync(SelectedRequisition.Id, satirIdleri, null, null, null, null, null, null, 7, 1,
                    _authService.CurrentUser?.Id);
                // The ready-to-send message contains the requisition number, the link's expiry
                // time and the URL, and is handed to the dialog along with the bare URL.
                var mesaj = $"Sayın Yetkili,\nÖrnek Ticaret {SelectedRequisition.RequisitionNumber} numaralı talebimiz için " +
                            $"fiyat teklifinizi aşağıdaki bağlantıdan iletebilirsiniz " +
                            $"(son geçerlilik: {link.ExpiresAtUtc.AddHours(3):dd.MM.yyyy HH:mm}):\n{link.Url}";
                var dlg = new TeklifLinkPaylasDialog(
                    "Teklif Linki — " + SelectedRequisition.RequisitionNumber,
                    "Link 7 gün geçerli ve TEK yanıt kabul eder. Tedarikçi gönderdiğinde 'Yeni teklif geldi' bildirimi düşer; tahmini fiyatlarınız ve iç notlarınız tedarikçiye GÖRÜNMEZ.",
                    link.Url, mesaj);
                // The dialog is modal and owned by the main window; the success message is set
                // once it has been closed.
                dlg.Owner = System.Windows.Application.Current?.MainWindow;
                dlg.ShowDialog();
                SuccessMessage = $"Portal linki üretildi: {SelectedRequisition.RequisitionNumber} ({link.HedefAd}).";
            }
            catch (Exception ex)
            {
                SetError($"Link üretilemedi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task DeleteRequisitionAsync()
        {
            if (SelectedRequisition == null) return;

            // Checks the in-memory snapshot first so a non-draft row is refused without a
            // confirmation prompt or database access.
            if (SelectedRequisition.Status != RequisitionStatus.Draft)
            {
                SetError("Sadece taslak durumundaki talepler silinebilir!");
                return;
            }

            var result = MessageBox.Show(
                $"'{SelectedRequisition.RequisitionNumber}' numaralı talebi silmek istediğinizden emin misiniz?",
                "Silme Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                using var context = await _contextFactory.CreateDbContextAsync();

                // Reloads the row with its details in a tracked context because the selected
                // snapshot may be out of date.
                var request = await context.PurchaseRequisitions
                    .Include(r => r.Details)
                    .FirstOrDefaultAsync(r => r.Id == SelectedRequisition.Id);

                string? successMessage = null;
                string? errorMessage = null;

                if (request == null)
                {
                    errorMessage = "Talep bulunamadı.";
                }
                else if (request.Status != RequisitionStatus.Draft)
                {
                    // Covers a row whose status changed after the list was loaded; the list is
                    // still refreshed below so the grid shows the current status.
                    errorMessage = "Talep artık taslak değil — silinemez. Liste tazelendi.";
                }
                else
                {
                    // The detail lines are removed explicitly along with the header so both
                    // deletions are saved in the same SaveChangesAsync call.
                    context.PurchaseRequisitionDetails.RemoveRange(request.Details);
                    context.PurchaseRequisitions.Remove(request);
                    // Denetle is called on the same context before SaveChangesAsync, with the
                    // requisition's id and number and a "WARN" level.
                    context.Denetle(
                        "SatinAlma", "Delete", "PurchaseRequisition", request.Id,
                        $"Satınalma talebi silindi: {request.RequisitionNumber} (taslak)",
                        request.RequisitionNumber, "WARN");
                    await context.SaveChangesAsync();
                    successMessage = "Talep başarıyla silindi.";
                }

                // The list and statistics are reloaded in every outcome, and the messages are
                // applied only after reloading.
                await LoadDataAsync();
                await LoadStatisticsAsync();

                if (successMessage != null) SuccessMessage = successMessage;
                if (errorMessage != null) SetError(errorMessage);
            }
            catch (Exception ex)
            {
                SetError($"Silme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task SubmitRequisitionAsync()
        {
            if (SelectedRequisition == null) return;

            // Same local draft check as delete; the service returns its own result if the stored
            // status disagrees.
            if (SelectedRequisition.Status != RequisitionStatus.Draft)
            {
                SetError("Sadece taslak durumundaki talepler gönderilebilir!");
                return;
            }

            try
            {
                IsLoading = true;
                // The session user id (0 when nobody is signed in) is passed as the acting user;
                // the service's result, not an exception, reports rejection of the request.
                var result = await _approvalService.SubmitAsync(SelectedRequisition.Id, OturumKullaniciId());
                await LoadDataAsync();
                await LoadStatisticsAsync();

                // The list is already reloaded at this point, so the grid reflects whatever status
                // the service left, whether it succeeded or not.
                if (result.IsSuccess)
                {
                    SuccessMessage = "Talep onaya gönderildi.";
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Gönderme başarısız.");
                }
            }
            catch (Exception ex)
            {
                SetError($"Gönderme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ApproveRequisitionAsync()
        {
            if (SelectedRequisition == null) return;

            if (SelectedRequisition.Status != RequisitionStatus.Submitted)
            {
                SetError("Sadece gönderilmiş talepler onaylanabilir!");
                return;
            }

            // The permission check runs after the status check, so a wrong-status row reports its
            // status error even to a user without the approve flag.
            if (!CanUserApprove)
            {
                SetError("Bu işlem için onay yetkiniz yok (A bayrağı).");
                return;
            }

            try
            {
                IsLoading = true;
                // Same pattern as submit: the service performs the transition and the view model
                // only reloads and reports.
                var result = await _approvalService.ApproveAsync(SelectedRequisition.Id, OturumKullaniciId());
                await LoadDataAsync();
                await LoadStatisticsAsync();

                if (result.IsSuccess)
                {
                    SuccessMessage = "Talep onaylandı.";
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Onaylama başarısız.");
                }
            }
            catch (Exception ex)
            {
                SetError($"Onaylama sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ConvertToOrderAsync()
        {
            if (SelectedRequisition == null) return;

            if (SelectedRequisition.Status != RequisitionStatus.Approved)
            {
                SetError("Sadece onaylanmış talepler siparişe dönüştürülebilir!");
                return;
            }

            if (!CanUserApprove)
            {
                SetError("Bu işlem için onay yetkiniz yok (A bayrağı).");
                return;
            }

            try
            {
                IsLoading = true;
                // Earlier messages are cleared first so a stale success or error is not shown next
                // to this result.
                ClearError();
                SuccessMessage = null;

                var sonuc = await _conversionService.ConvertAsync(SelectedRequisition.Id);
                // On failure it returns before reloading, so the list keeps its previous snapshot.
                if (!sonuc.Basarili)
                {
                    SetError(sonuc.Mesaj);
                    return;
                }

                await LoadDataAsync();
                await LoadStatisticsAsync();

                // The service's own message is shown on success as well as on failure.
                SuccessMessage = sonuc.Mesaj;
            }
            catch (Exception ex)
            {
                SetError($"Siparişe dönüştürme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RejectRequisitionAsync()
        {
            if (SelectedRequisition == null) return;

            if (SelectedRequisition.Status != RequisitionStatus.Submitted)
            {
                SetError("Sadece gönderilmiş talepler reddedilebilir!");
                return;
            }

            if (!CanUserApprove)
            {
                SetError("Bu işlem için onay yetkiniz yok (A bayrağı).");
                return;
            }

            // A rejection reason is collected first; nothing is sent to the service until a
            // non-blank reason is entered.
            var inputDialog = new InputDialog(
                $"'{SelectedRequisition.RequisitionNumber}' numaralı talebin red gerekçesini yazın:",
                "Talebi Reddet",
                "",
                "Örn: Bütçe dışı / alternatif ürün mevcut...",
                true,
                true)
            { Owner = System.Windows.Application.Current?.MainWindow };
            // Cancelling the dialog or entering only whitespace ends the command silently, with no
            // error shown.
            if (inputDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(inputDialog.InputValue))
                return;

            try
            {
                IsLoading = true;
                // The reason is passed as typed, untrimmed, together with the session user id.
                var result = await _approvalService.RejectAsync(
                    SelectedRequisition.Id, OturumKullaniciId(), inputDialog.InputValue);
                await LoadDataAsync();
                await LoadStatisticsAsync();

                if (result.IsSuccess)
                {
                    SuccessMessage = "Talep reddedildi.";
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Reddetme başarısız.");
                }
            }
            catch (Exception ex)
            {
                SetError($"Reddetme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Keeps every filter as it is and only restarts from page 1 with fresh list and
        /// statistics.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            CurrentPage = 1;
            await LoadDataAsync();
            await LoadStatisticsAsync();
        }

        /// <summary>
        /// Turkish display text for each status; a value not listed falls back to its enum name.
        /// </summary>
        public static string GetStatusText(RequisitionStatus status) => status switch
        {
            RequisitionStatus.Draft => "Taslak",
            RequisitionStatus.Submitted => "Gönderildi",
            RequisitionStatus.Approved => "Onaylandı",
            RequisitionStatus.Rejected => "Reddedildi",
            RequisitionStatus.Cancelled => "İptal",
            RequisitionStatus.Converted => "Siparişe Çevrildi",
            _ => status.ToString()
        };

        /// <summary>
        /// Turkish display text for each priority, with the same enum-name fallback for unlisted
        /// values.
        /// </summary>
        public static string GetPriorityText(RequisitionPriority priority) => priority switch
        {
            RequisitionPriority.Low => "Düşük",
            RequisitionPriority.Normal => "Normal",
            RequisitionPriority.High => "Yüksek",
            RequisitionPriority.Urgent => "Acil",
            _ => priority.ToString()
        };
    }
}
