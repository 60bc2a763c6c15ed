/*
 * Lists purchase quotations from the database for a WPF purchasing screen and applies the
 * requisition, date range, status and search filters, along with summary counts and a negotiation
 * timeline for the selected quotation. Every load opens its own short-lived context from the
 * factory and replaces the whole Quotations collection. Changes to dates, status or selection
 * start reloads without waiting for them, and _isSettingDatePreset stops the two date handlers
 * from each reloading when both dates are set together. Revision requests and manual revisions go
 * through the revision service, and deletion is a soft delete with an audit entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

public partial class PurchaseQuotationsViewModel : PageViewModel
{
    /// <summary>
    /// Each database operation below creates and disposes its own context from this factory, so no
    /// entity is kept in memory between loads.
    /// </summary>
    private readonly IDbContextFactory<CYRIVIA.Infrastructure.Data.CyriviaDbContext> _contextFactory;
    private readonly MainViewModel _mainViewModel;
    private readonly CYRIVIA.Infrastructure.Services.Purchasing.IQuotationRevisionService _revisionService;
    private readonly IAuthService _authService;

    /// <summary>
    /// The base page class reads this code to decide whether the current user may open this page.
    /// </summary>
    public override string RequiredPermissionCode => "PURCH.QUOTATIONS.VIEW";

    /// <summary>
    /// Replaced with a new collection on every load instead of being changed in place, so bindings
    /// see one property change per reload.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseQuotation> _quotations = new();

    [ObservableProperty]
    private PurchaseQuotation? _selectedQuotation;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private QuotationStatus? _selectedStatus;

    // Satın alma talebinden gelindiyse dolu — o talebin teklifleri gösterilir.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RequisitionFilterActive))]
    private int? _requisitionFilterId;

    /// <summary>
    /// Display text for the active requisition filter. It is only cleared together with the id, in
    /// ClearFiltersAsync.
    /// </summary>
    [ObservableProperty]
    private string? _requisitionFilterNo;

    /// <summary>
    /// Set only after a revision request, a manual revision or a delete succeeds. Failures go
    /// through SetError.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    // ===== revizyon paneli =====
    [ObservableProperty]
    private ObservableCollection<PazarlikTuru> _revisionTimeline = new();

    [ObservableProperty]
    private bool _isTimelineOpen;

    /// <summary>
    /// RequisitionFilterId is marked to raise a change notification for this property, so the
    /// requisition banner follows the filter without extra code.
    /// </summary>
    public bool RequisitionFilterActive => RequisitionFilterId.HasValue;

    /// <summary>
    /// Adding to or clearing RevisionTimeline does not update this property by itself, so
    /// LoadTimelineAsync raises the change by hand before and after it fills the list.
    /// </summary>
    public bool TimelineIsEmpty => RevisionTimeline.Count == 0;

    public PurchaseQuotationsViewModel(
        IDbContextFactory<CYRIVIA.Infrastructure.Data.CyriviaDbContext> contextFactory,
        MainViewModel mainViewModel,
        CYRIVIA.Infrastructure.Services.Purchasing.IQuotationRevisionService revisionService,
        IAuthService authService)
        : base("Teklifler", "Satın alma teklifleri", "FileDocumentMultiple")
    {
        _contextFactory = contextFactory;
        _mainViewModel = mainViewModel;
        _revisionService = revisionService;
        _authService = authService;
    }

    public async Task InitializeAsync()
    {
        // Defaults to the current week only when no range exists yet, so a range the user already
        // chose survives re-initialisation. The flag keeps the two date handlers from starting two
        // reloads before the single explicit load below.
        if (StartDate is null && EndDate is null)
        {
            _isSettingDatePreset = true;
            try
            {
                StartDate = Helpers.TarihAraligi.HaftaBasi(); // varsayılan: bu hafta
                EndDate = Helpers.TarihAraligi.Bugun();
            }
            finally
            {
                _isSettingDatePreset = false;
            }
        }

        await LoadDataAsync();
    }

    public async Task InitializeForRequisitionAsync(int requisitionId, string requisitionNo)
    {
        // This filter is combined with whatever date range is already set, and only quotations of
        // this requisition that fall inside that range are listed.
        RequisitionFilterId = requisitionId;
        RequisitionFilterNo = requisitionNo;
        await LoadDataAsync();
    }

    /// <summary>
    /// Teklifleri talep, tarih, durum ve arama metnine göre listeler; sayaçlar aynı bağlamla
    /// yenilenir.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            // No tracking is used because the list is read-only; Supplier and Requisition are
            // loaded here because the list shows their names.
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.PurchaseQuotations.AsNoTracking()
                .Include(q => q.Supplier).Include(q => q.Requisition)
                .Where(q => !q.IsDeleted);
            if (RequisitionFilterId is int rid) query = query.Where(q => q.RequisitionId == rid);
            if (StartDate.HasValue) query = query.Where(q => q.QuotationDate >= StartDate.Value.Date);
            if (EndDate.HasValue)
            {
                // The end date is made exclusive at the start of the next day so the whole last
                // day is included. For example, an EndDate of 5 March 14:00 becomes a limit of 6
                // March 00:00.
                var bitis = EndDate.Value.Date.AddDays(1);
                query = query.Where(q => q.QuotationDate < bitis);
            }
            // The status filter limits only the list. LoadStatisticsAsync leaves it out, so the
            // counters still show every status within the range.
            if (SelectedStatus is { } status) query = query.Where(q => q.Status == status);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The trimmed text is matched against the quotation number, the quotation's own
                // company name and the supplier's company name. Null names are turned into empty
                // strings so the comparison still works.
                var s = SearchText.Trim();
                query = query.Where(q => q.QuotationNumber.Contains(s) || (q.CompanyName ?? "").Contains(s)
                                         || (q.Supplier != null && (q.Supplier.CompanyName ?? "").Contains(s)));
            }
            // Newest quotation date comes first, and the id breaks ties between quotations on the
            // same date so the order stays stable.
            var list = await query.OrderByDescending(q => q.QuotationDate).ThenByDescending(q => q.Id).ToListAsync();
            Quotations = new ObservableCollection<PurchaseQuotation>(list);
            // Runs on the same context before it is disposed at the end of this block.
            await LoadStatisticsAsync(context);
            // Set only when both the list and the counters loaded without an exception.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Teklifler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadStatisticsAsync(CYRIVIA.Infrastructure.Data.CyriviaDbContext context)
    {
        // Uses the same requisition and date filters as LoadDataAsync but not the status or search
        // filters, so the totals describe the whole range.
        var temel = context.PurchaseQuotations.AsNoTracking().Where(q => !q.IsDeleted);

        if (RequisitionFilterId is int rid)
            temel = temel.Where(q => q.RequisitionId == rid);

        if (StartDate.HasValue)
            temel = temel.Where(q => q.QuotationDate >= StartDate.Value.Date);

        if (EndDate.HasValue)
        {
            var bitis = EndDate.Value.Date.AddDays(1);
            temel = temel.Where(q => q.QuotationDate < bitis);
        }

        TotalQuotations = await temel.CountAsync();
        // Received, revision requested and under evaluation all count as still open, so the three
        // statuses are counted together in this one figure.
        ReceivedCount = await temel.CountAsync(q =>
            q.Status == QuotationStatus.Received ||
            q.Status == QuotationStatus.RevisionRequested ||
            q.Status == QuotationStatus.UnderEvaluation);
        SelectedCount = await temel.CountAsync(q => q.Status == QuotationStatus.Selected);
        RejectedCount = await temel.CountAsync(q => q.Status == QuotationStatus.Rejected);
    }

    partial void OnSelectedQuotationChanged(PurchaseQuotation? value)
    {
        // Started without waiting; LoadTimelineAsync catches its own exceptions, so a failure
        // cannot escape from this property setter.
        _ = LoadTimelineAsync();
    }

    partial void OnSelectedStatusChanged(QuotationStatus? value)
    {
        // Any status change goes back to the first page and reloads. This handler has no check on
        // _isSettingDatePreset, so it also reloads while the filters are being cleared.
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    private async Task LoadTimelineAsync()
    {
        // Cleared before the null check so that removing the selection also empties the panel.
        RevisionTimeline.Clear();
        OnPropertyChanged(nameof(TimelineIsEmpty));
        if (SelectedQuotation == null) return;

        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Newest revision first, so the loop can walk back from the current total one round at
            // a time.
            var revizyonlar = await context.PurchaseQuotationRevisions.AsNoTracking()
                .Where(r => r.QuotationId == SelectedQuotation.Id && !r.IsDeleted)
                .OrderByDescending(r => r.RevisionNumber).ToListAsync();

            // Holds the total after the round being processed. For example, with a current total
            // of 900, round 2 (previous 950) shows 950→900, and round 1 (previous 1000) then shows
            // 1000→950.
            decimal? siradaki = SelectedQuotation.GrandTotal;
            foreach (var r in revizyonlar)
            {
                // A round the supplier has not answered yet (RevisedAt null) gets no new amount.
                var tur = new PazarlikTuru
                {
                    TurMetni = $"Tur {r.RevisionNumber}",
                    OncekiTutar = r.PreviousGrandTotal,
                    YeniTutar = r.RevisedAt.HasValue ? siradaki : null,
                    Istek = r.RevisionRequestNote,
                    SaticiNotu = r.SupplierRevisionNote
                };

                // Builds the method text from the revision method string. Any other value,
                // including null, shows as still awaiting a reply.
                string yontem = r.RevisionMethod switch
                {
                    "percentage" => $"%{r.AppliedPercentage:0.##} iskonto (portal)",
                    "discount" => $"{r.AppliedDiscountAmount:N2} tutar indirimi",
                    "manual" => $"elle işlendi{(r.AppliedPercentage is decimal p ? $" (%{p:0.##})" : "")}",
                    _ => "yanıt bekleniyor"
                };
                tur.YontemMetni = yontem;
                // Answered rounds show their revision time and pending rounds show their request
                // time, shifted by three hours before formatting.
                tur.TarihMetni = (r.RevisedAt ?? r.RequestedAt)
                    .AddHours(3)
                    .ToString("dd.MM.yyyy HH:mm");
                tur.Bekliyor = r.RevisedAt == null;

                RevisionTimeline.Add(tur);
                // Moves to the older round: the total before this round is the total after the
                // next one.
                siradaki = r.PreviousGrandTotal;
            }
            OnPropertyChanged(nameof(TimelineIsEmpty));
        }
        catch { /* pazarlık paneli kritik değil — sessiz geç */ }
    }

    [RelayCommand]
    private void ToggleTimeline() => IsTimelineOpen = !IsTimelineOpen;

    [RelayCommand]
    private async Task ApplyManualRevisionAsync()
    {
        // Both revision commands need a selected quotation because the service works on its id.
        if (SelectedQuotation == null)
        {
            SetError("Revizyonu işlenecek teklifi seçin.");
            return;
        }

        var dialog = new Views.Dialogs.InputDialog(
            $"{SelectedQuotation.DisplayCompany} — {SelectedQuotation.QuotationNumber}\n" +
            $"Mevcut toplam: {SelectedQuotation.GrandTotal:N2}\n\n" +
            "Satıcının telefonda kabul ettiği İSKONTO YÜZDESİ (örn. 10):",
            "Revizyonu Elle İşle", "", "", isNumeric: true)
        { Owner = System.Windows.Application.Current?.MainWindow };

        // Cancelling or leaving the field empty ends the command without showing an error.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputValue)) return;

        // Dots are turned into commas and parsed with tr-TR, so "7.5" and "7,5" both give 7.5.
        // Without this, tr-TR would read the dot as a thousands separator.
        if (!decimal.TryParse(dialog.InputValue.Trim().Replace('.', ','),
            System.Globalization.NumberStyles.Any,
            new System.Globalization.CultureInfo("tr-TR"), out var yuzde))
        {
            SetError("Geçerli bir yüzde girin (örn. 10 ya da 7,5).");
            return;
        }

        var notDialog = new Views.Dialogs.InputDialog(
            "Satıcının notu / görüşme özeti (isteğe bağlı):",
            "Revizyon Notu", "", "", isMultiline: true)
        { Owner = System.Windows.Application.Current?.MainWindow };
        // The note is optional. Cancelling this second dialog sends a null note and the revision
        // still goes ahead.
        string? not = notDialog.ShowDialog() == true ? notDialog.InputValue : null;

        try
        {
            IsLoading = true;
            ClearError();

            // The service decides whether the revision can be applied. A false result returns its
            // message as an error and nothing is reloaded.
            var sonuc = await _revisionService.RevizyonElleIsleAsync(SelectedQuotation.Id, yuzde, not);
            if (!sonuc.Basarili)
            {
                SetError(sonuc.Mesaj);
                return;
            }

            // Reloads the list for the new total, then rebuilds the timeline and opens the panel
            // so the new round is visible.
            await LoadDataAsync();
            await LoadTimelineAsync();
            IsTimelineOpen = true;
            SuccessMessage = sonuc.Mesaj;
        }
        catch (Exception ex)
        {
            SetError("Revizyon işlenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ===== özet sayılar ve tarih filtresi =====
    [ObservableProperty] private int _totalQuotations;
    [ObservableProperty] private int _receivedCount;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private int _rejectedCount;
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _endDate;

    // Önayar seçimi iki alanı art arda set ediyor — her set
    // yeniden yükleme tetiklemesin diye bu bayrak kullanılır.
    private bool _isSettingDatePreset;

    /// <summary>
    /// Both date handlers refresh the label and the preset highlight every time, but reload only
    /// when the change does not come from a preset, the defaults or clearing the filters.
    /// </summary>
    partial void OnStartDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        if (!_isSettingDatePreset)
        {
            CurrentPage = 1;
            _ = LoadDataAsync();
        }
    }

    partial void OnEndDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        if (!_isSettingDatePreset)
        {
            CurrentPage = 1;
            _ = LoadDataAsync();
        }
    }

    /// <summary>Seçili tarih aralığının okunur özeti.</summary>
    public string DateRangeLabel
    {
        get
        {
            // Four cases cover the null and non-null combinations of start and end dates. The last
            // return is reached only when the start date is null and the end date is not.
            if (StartDate is null && EndDate is null) return "Tüm Tarihler";
            if (StartDate is not null && EndDate is not null)
                return $"{StartDate.Value:dd MMM} — {EndDate.Value:dd MMM yyyy}";
            if (StartDate is not null) return $"{StartDate.Value:dd MMM yyyy}'den itibaren";
            return $"{EndDate!.Value:dd MMM yyyy}'e kadar";
        }
    }

    /// <summary>Hangi önayarın aktif olduğu (toolbar butonlarının
    /// vurgulanması için) — hiçbiriyle eşleşmiyorsa boş string.</summary>
    public string ActiveDatePreset
    {
        get
        {
            // Returns "All" when both dates are null and an empty string when no preset matches,
            // so the buttons can tell "no filter" apart from a custom range.
            if (StartDate is null && EndDate is null) return "All";

            var today = DateTime.Today;
            var hf = Helpers.TarihAraligi.HaftaBasi();

            if (StartDate == today && EndDate == today) return "Today";
            // This week matches both the full seven-day week set by the preset and the week start
            // to today range used as the default.
            if (StartDate == hf && (EndDate == hf.AddDays(6) || EndDate == Helpers.TarihAraligi.Bugun()))
                return "ThisWeek";
            // This month matches only the first to the last day of the current month, as set by
            // SetDatePresetAsync.
            if (StartDate == new DateTime(today.Year, today.Month, 1) &&
                EndDate == new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1))
                return "ThisMonth";
            // 29 days back plus today covers 30 days, the same as the Last30 preset.
            if (StartDate == today.AddDays(-29) && EndDate == today) return "Last30";

            return ""; // elle seçilmiş/karışık aralık
        }
    }

    [RelayCommand]
    private async Task SetDatePresetAsync(string preset)
    {
        // The flag suppresses the two reloads from the date handlers. The single reload at the end
        // runs after the flag is cleared.
        _isSettingDatePreset = true;
        try
        {
            var bugun = DateTime.Today;
            switch (preset)
            {
                case "Today":
                    StartDate = bugun;
                    EndDate = bugun;
                    break;
                case "ThisWeek":
                    StartDate = Helpers.TarihAraligi.HaftaBasi();
                    // Week end is the week start plus six days, even when it lies in the future.
                    EndDate = StartDate.Value.AddDays(6);
                    break;
                case "ThisMonth":
                    StartDate = new DateTime(bugun.Year, bugun.Month, 1);
                    // First of next month minus one day gives the last day. For example, a 1
                    // February start gives an end of 28 or 29 February.
                    EndDate = StartDate.Value.AddMonths(1).AddDays(-1);
                    break;
                case "Last30":
                    StartDate = bugun.AddDays(-29);
                    EndDate = bugun;
                    break;
                // Any unknown preset, including "All", removes both dates.
                default:
                    StartDate = null;
                    EndDate = null;
                    break;
            }
        }
        finally
        {
            _isSettingDatePreset = false;
        }

        // Raised again here because the date handlers may not have fired if neither date actually
        // changed.
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        await LoadDataAsync();
    }

    // ===== pagination =====
    [ObservableProperty] private int _currentPage = 1;
    /// <summary>
    /// CurrentPage starts at 1 and is reset to 1 whenever a filter changes.
    /// </summary>
    [ObservableProperty] private int _pageSize = 100;
    [ObservableProperty] private int _totalPages;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Each page command returns without reloading when it is already at its limit. Last also does
    /// nothing while TotalPages is zero or less.
    /// </summary>
    [RelayCommand]
    private async Task FirstPageAsync() { if (CurrentPage == 1) return; CurrentPage = 1; await LoadDataAsync(); }
    [RelayCommand]
    private async Task PreviousPageAsync() { if (CurrentPage <= 1) return; CurrentPage--; await LoadDataAsync(); }
    [RelayCommand]
    private async Task NextPageAsync() { if (CurrentPage >= TotalPages) return; CurrentPage++; await LoadDataAsync(); }
    [RelayCommand]
    private async Task LastPageAsync() { if (TotalPages <= 0 || CurrentPage == TotalPages) return; CurrentPage = TotalPages; await LoadDataAsync(); }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadDataAsync();

    public bool IsEmpty => Quotations.Count == 0;
    /// <summary>
    /// Enum values for the status filter list. Choosing null elsewhere means that no status filter
    /// is applied.
    /// </summary>
    public Array StatusOptions => Enum.GetValues(typeof(QuotationStatus));

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new search always starts from the first page.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>Tüm filtreleri sıfırlar (talep filtresi dahil) ve listeyi
    /// yeniden yükler.</summary>
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // The flag stops only the date handlers from reloading. Changing SelectedStatus here still
        // starts its own reload through OnSelectedStatusChanged.
        _isSettingDatePreset = true;
        try
        {
        SearchText = string.Empty;
        SelectedStatus = null;
        RequisitionFilterId = null;
        RequisitionFilterNo = null;
        // Clearing brings back the same week start to today range that InitializeAsync sets, not
        // an empty range.
        StartDate = Helpers.TarihAraligi.HaftaBasi(); // default ile aynı: bu hafta
        EndDate = Helpers.TarihAraligi.Bugun();
        CurrentPage = 1;
        }
        finally
        {
            _isSettingDatePreset = false;
        }

        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewQuotationAsync()
    {
        // Passes the active requisition filter, which may be null, on to the new quotation page.
        await _mainViewModel.NavigateToNewPurchaseQuotation(RequisitionFilterId);
    }

    [RelayCommand]
    private async Task EditQuotationAsync()
    {
        // Edit and delete do nothing without a selection, while the revision commands show an
        // error instead.
        if (SelectedQuotation == null) return;
        await _mainViewModel.NavigateToEditPurchaseQuotation(SelectedQuotation.Id);
    }

    [RelayCommand]
    private async Task RequestRevisionAsync()
    {
        if (SelectedQuotation == null)
        {
            SetError("Revizyon istenecek teklifi seçin.");
            return;
        }

        var dialog = new Views.Dialogs.InputDialog(
            $"{SelectedQuotation.DisplayCompany} — {SelectedQuotation.QuotationNumber} " +
            $"({SelectedQuotation.GrandTotal:N2})\nSatıcıdan ne istiyorsunuz? (revizyon notu, satıcı görecek)",
            "Revizyon / İskonto İste", "",
            "Örn: %10 iskonto bekliyoruz / teslim 3 güne inmeli", isMultiline: true)
        { Owner = System.Windows.Application.Current?.MainWindow };

        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputValue)) return;

        try
        {
            IsLoading = true;
            ClearError();

            // The revision is recorded with the current user's id, or null when no user is logged
            // in.
            var sonuc = await _revisionService.RevizyonIsteAsync(
                SelectedQuotation.Id, dialog.InputValue.Trim(),
                _authService.CurrentUser?.Id);

            if (!sonuc.Basarili)
            {
                SetError(sonuc.Mesaj);
                return;
            }

            await LoadDataAsync();
            SuccessMessage = sonuc.Mesaj;
        }
        catch (Exception ex)
        {
            SetError("Revizyon istenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CompareAsync()
    {
        // Uses the selected quotation's requisition first and falls back to the requisition
        // filter. Without either, there is no requisition to compare.
        var reqId = SelectedQuotation?.RequisitionId ?? RequisitionFilterId;
        if (reqId is not int id)
        {
            SetError("Karşılaştırma için bir teklif seçin ya da talep filtresiyle gelin.");
            return;
        }

        await _mainViewModel.NavigateToQuotationComparison(id);
    }

    [RelayCommand]
    private async Task DeleteQuotationAsync()
    {
        if (SelectedQuotation == null) return;

        // Quotations already selected or rejected cannot be deleted, which keeps the record of how
        // the choice was made.
        if (SelectedQuotation.Status is
            QuotationStatus.Selected or QuotationStatus.Rejected)
        {
            SetError("Sonuçlanmış teklif silinemez — seçim izi korunur.");
            return;
        }

        var onay = System.Windows.MessageBox.Show(
            $"'{SelectedQuotation.QuotationNumber}' ({SelectedQuotation.DisplayCompany}) silinsin mi?",
            "Teklif Sil",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (onay != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            var entity = await context.PurchaseQuotations
                .FirstOrDefaultAsync(q => q.Id == SelectedQuotation.Id);
            if (entity != null)
            {
                // Soft delete: the row stays in the table, and every query in this view model
                // leaves out rows with IsDeleted set.
                entity.IsDeleted = true;
                entity.IsActive = false;
                // The audit call runs on the same context before SaveChangesAsync, so it is made
                // together with the deletion flags.
                context.Denetle("SatinAlma", "Delete", "PurchaseQuotations",
                    entity.Id, $"Teklif silindi: {entity.QuotationNumber}",
                    entity.QuotationNumber, "WARN");
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
            SuccessMessage = "Teklif silindi.";
        }
        catch (Exception ex)
        {
            SetError("Silme hatası: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
