/*
 * Drives a list page for accounting periods: the base list page supplies the loading, search and
 * edit flow, and this class fills in the query, the filters, the validation and the save and
 * delete rules. It also adds four permission-gated status commands for the Open → Closed → Locked
 * cycle. Each database operation opens its own short-lived context from the factory, works on a
 * fresh copy of the row, and then reloads the list. Year and status filters rerun the search as
 * soon as they change. The statistics counters are recomputed from active periods.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Muhasebe Dönemleri ViewModel - USTA Modern List Page
/// </summary>
public partial class AccountingPeriodsViewModel : ModernListPageViewModel<AccountingPeriod>
{
    /// <summary>
    /// Permission code for viewing this page; changing status needs the separate ACC.PERIODS.MANAGE
    /// code checked in DonemYonetebilirMi.
    /// </summary>
    public override string RequiredPermissionCode => "ACC.PERIODS.VIEW";

    [ObservableProperty]
    private string _successMessage;

    [ObservableProperty]
    private ObservableCollection<int> _availableYears = new();

    [ObservableProperty]
    private int? _selectedYear;

    [ObservableProperty]
    private string? _selectedStatus;

    /// <summary>
    /// Built again on every read from the AccountingPeriodStatus enum; ApplyAdvancedFilters parses
    /// the selected value back with Enum.Parse.
    /// </summary>
    public StatusDisplayItem[] StatusOptions => StatusDisplayItem.GetEnumDisplayItems<AccountingPeriodStatus>();

    // İstatistikler
    [ObservableProperty]
    private int _totalPeriods;

    [ObservableProperty]
    private int _openPeriods;

    [ObservableProperty]
    private int _closedPeriods;

    [ObservableProperty]
    private string _currentPeriodName;

    public AccountingPeriodsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Muhasebe Dönemleri", "Muhasebe dönemi yönetimi", "CalendarClock")
    {
        // Pairs the four base-class statistic cards in order with TotalPeriods, OpenPeriods,
        // ClosedPeriods and the current-period flag that LoadStatisticsAsync writes into
        // Statistic1Count through Statistic4Count.
        ConfigureStatistics(
            "Toplam Dönem", "CalendarClock", StatColorInfo,
            "Açık Dönem", "LockOpen", StatColorSuccess,
            "Kapalı Dönem", "Lock", StatColorDanger,
            "Mevcut Dönem", "CalendarToday", StatColorWarning);

        InitializeAsync();
    }

    protected override Task LoadLookupsAsync()
    {
        // Yıl listesi oluştur
        var currentYear = DateTime.Now.Year;
        var years = new ObservableCollection<int>();
        // Offers the five years before the current one, the current year and the next one, which
        // is seven values; a current year Y gives Y-5 up to Y+1.
        for (int year = currentYear - 5; year <= currentYear + 1; year++)
            years.Add(year);
        // The whole collection is replaced rather than cleared and refilled, so the property
        // setter raises one change notification.
        AvailableYears = years;

        return Task.CompletedTask;
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // The query is only composed here and is not run yet; each CountAsync below sends its
            // own query, and only active periods are counted.
            var allPeriods = context.AccountingPeriods.AsNoTracking().Where(p => p.IsActive);

            TotalPeriods = await allPeriods.CountAsync();
            OpenPeriods = await allPeriods.CountAsync(p => p.Status == AccountingPeriodStatus.Open);
            // Locked periods count as closed, so OpenPeriods plus ClosedPeriods equals
            // TotalPeriods only when no other status values exist.
            ClosedPeriods = await allPeriods.CountAsync(p => p.Status == AccountingPeriodStatus.Closed || p.Status == AccountingPeriodStatus.Locked);

            // Mevcut dönem
            var today = DateTime.Today;
            // Takes the first active period whose range covers today's midnight; there is no
            // ordering, so when ranges overlap, any one of them may be chosen.
            var currentPeriod = await allPeriods.FirstOrDefaultAsync(p => 
                p.StartDate <= today && p.EndDate >= today);
            CurrentPeriodName = currentPeriod?.Name ?? "—";

            // Base class statistics
            Statistic1Count = TotalPeriods;
            Statistic2Count = OpenPeriods;
            Statistic3Count = ClosedPeriods;
            // The fourth card shows 1 or 0 because it reports only whether a current period
            // exists; CurrentPeriodName holds its name, or a dash if there is none.
            Statistic4Count = currentPeriod != null ? 1 : 0;
        }
        catch { }
    }

    protected override IQueryable<AccountingPeriod> ApplyAdvancedFilters(IQueryable<AccountingPeriod> query)
    {
        if (SelectedYear.HasValue)
        {
            // The filter compares against the stored Year column, not against StartDate.
            query = query.Where(p => p.Year == SelectedYear.Value);
        }

        if (!string.IsNullOrWhiteSpace(SelectedStatus))
        {
            // A null or blank status means no status filter; any other value must be an
            // AccountingPeriodStatus member name or a numeric string, because Enum.Parse throws on
            // anything else.
            var status = Enum.Parse<AccountingPeriodStatus>(SelectedStatus);
            query = query.Where(p => p.Status == status);
        }

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Each assignment fires its OnChanged handler only when the value actually changes, and
        // each handler starts a search before the base clear runs.
        SelectedYear = null;
        SelectedStatus = null;
        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Unlike the statistics, the list query has no IsActive filter, so inactive periods are listed
    /// too.
    /// </summary>
    protected override IQueryable<AccountingPeriod> GetBaseQuery(CyriviaDbContext context)
        => context.AccountingPeriods.AsNoTracking();

    protected override IQueryable<AccountingPeriod> ApplySearchFilter(IQueryable<AccountingPeriod> query, string searchText)
        => query.Where(p => p.Name.Contains(searchText) || p.Code.Contains(searchText));

    protected override Expression<Func<AccountingPeriod, object>> GetDefaultOrderExpression() 
        => p => p.Year * 100 + p.Month;

    protected override AccountingPeriod CreateNewEntity()
    {
        var now = DateTime.Now;
        var year = now.Year;
        var month = now.Month;
        // Code and Name start out identical, for example a year Y and month 3 give "Y-03"; the
        // user can change either before saving.
        var code = $"{year}-{month:D2}";
        var name = $"{year}-{month:D2}";
        var startDate = new DateTime(year, month, 1);
        // The last day of the month: March 1 plus one month is April 1, minus one day is March 31;
        // February in a leap year ends on the 29th.
        var endDate = startDate.AddMonths(1).AddDays(-1);

        // A new period starts Open and active, and it is marked as fiscal year end only when it is
        // December.
        return new AccountingPeriod
        {
            Code = code,
            Name = name,
            Year = year,
            Month = month,
            StartDate = startDate,
            EndDate = endDate,
            Status = AccountingPeriodStatus.Open,
            IsFiscalYearEnd = month == 12,
            IsActive = true
        };
    }

    /// <summary>
    /// Field-by-field copy so edits to the form do not touch the list item until saved; LockedDate
    /// and LockedBy are part of the copy.
    /// </summary>
    protected override AccountingPeriod CloneEntity(AccountingPeriod source)
    {
        // Id is copied so that SaveAsync can exclude this same row from its overlap and code
        // checks and Update can target it.
        return new AccountingPeriod
        {
            Id = source.Id,
            Code = source.Code,
            Name = source.Name,
            Year = source.Year,
            Month = source.Month,
            StartDate = source.StartDate,
            EndDate = source.EndDate,
            Status = source.Status,
            ClosedDate = source.ClosedDate,
            ClosedBy = source.ClosedBy,
            LockedDate = source.LockedDate,
            LockedBy = source.LockedBy,
            IsFiscalYearEnd = source.IsFiscalYearEnd,
            Notes = source.Notes,
            IsActive = source.IsActive
        };
    }

    protected override bool ValidateEntity(AccountingPeriod entity)
    {
        // Checks run in a fixed order, and the first failure sets its message and stops, so only
        // one error is shown at a time.
        if (string.IsNullOrWhiteSpace(entity.Code))
        {
            SetError("Dönem kodu boş olamaz!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.Name))
        {
            SetError("Dönem adı boş olamaz!");
            return false;
        }

        if (entity.Year <= 0)
        {
            SetError("Geçerli bir yıl giriniz!");
            return false;
        }

        if (entity.Month < 1 || entity.Month > 12)
        {
            SetError("Ay değeri 1-12 arasında olmalıdır!");
            return false;
        }

        // Equal start and end dates are rejected, so a period must span at least two distinct
        // instants.
        if (entity.StartDate >= entity.EndDate)
        {
            SetError("Başlangıç tarihi bitiş tarihinden önce olmalıdır!");
            return false;
        }

        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set; a rejected form never shows the loading
            // state.
            if (!ValidateEntity(EditingItem)) return;
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Kod mükerrerliği ve TARİH ÇAKIŞMASI kontrolü!
            var isOverlapping = await context.AccountingPeriods
                .AsNoTracking()
                .AnyAsync(p =>
                    p.Id != EditingItem.Id &&
                    p.IsActive &&
                    p.StartDate < EditingItem.EndDate &&
                    p.EndDate > EditingItem.StartDate);

            if (isOverlapping)
            {
                SetError("Bu tarih aralığında örtüşen bir dönem zaten mevcut!");
                return;
            }

            if (IsNewRecord)
            {
                // The code check has no IsActive filter, so a code used by an inactive period
                // still blocks a new one.
                var exists = await context.AccountingPeriods
                    .AnyAsync(p => p.Code == EditingItem.Code);

                if (exists)
                {
                    SetError("Bu dönem kodu zaten kullanılmaktadır!");
                    return;
                }

                // A second active period with the same year and month is rejected even when its
                // dates and code differ.
                var duplicate = await context.AccountingPeriods
                    .AnyAsync(p => p.Year == EditingItem.Year && p.Month == EditingItem.Month && p.IsActive);

                if (duplicate)
                {
                    SetError($"{EditingItem.Year}-{EditingItem.Month:D2} dönemi zaten mevcut!");
                    return;
                }

                // Add and Update only queue the change; nothing is written until the
                // SaveChangesAsync below. The return statements above still reach finally, which
                // resets IsLoading.
                context.AccountingPeriods.Add(EditingItem);
                SuccessMessage = "Muhasebe dönemi başarıyla oluşturuldu.";
            }
            else
            {
                var exists = await context.AccountingPeriods
                    .AnyAsync(p => p.Code == EditingItem.Code && p.Id != EditingItem.Id);

                if (exists)
                {
                    SetError("Bu dönem kodu başka bir kayıt tarafından kullanılmaktadır!");
                    return;
                }

                // The edited copy is detached from any context, so Update attaches it and marks it
                // as modified.
                context.AccountingPeriods.Update(EditingItem);
                SuccessMessage = "Muhasebe dönemi başarıyla güncellendi.";
            }

            await context.SaveChangesAsync();
            // The form closes and the list reloads only after a successful save; on an exception
            // the form stays open and shows the message.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // Önce bu döneme ait defterlendirilmiş fişler var mı kontrol et
        await using var checkContext = await _contextFactory.CreateDbContextAsync();
        // Ledger transactions are checked before the confirmation dialog, so the user is never
        // asked to confirm a delete that would be refused.
        var hasTransactions = await checkContext.LedgerTransactions
            .AnyAsync(t => t.PeriodId == SelectedItem.Id);

        if (hasTransactions)
        {
            SetError("Bu döneme ait muhasebe fişleri bulunduğundan dönem silinemez!");
            return;
        }

        // The final argument is passed as true to the confirmation dialog; if the user declines,
        // nothing is changed.
        if (!Views.Dialogs.FinansOnay.Sor(
                $"'{SelectedItem.Name}' muhasebe dönemi kalıcı olarak silinecek. Onaylıyor musunuz?",
                "Silme Onayı",
                $"Dönem kodu: {SelectedItem.Code} · {SelectedItem.StartDate:dd.MM.yyyy} – {SelectedItem.EndDate:dd.MM.yyyy}",
                true))
            return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is loaded again by Id in a new context; if it is already gone, nothing is
            // removed, but the list still reloads.
            var entity = await context.AccountingPeriods.FindAsync(SelectedItem.Id);
            if (entity != null)
            {
                context.AccountingPeriods.Remove(entity);
                // The audit entry is recorded on the same context before SaveChangesAsync, with
                // the period code as its key and severity CRITICAL.
                context.Denetle("Muhasebe", "HardDelete", "AccountingPeriods", entity.Id,
                    $"Muhasebe dönemi kalıcı silindi: {entity.Name} ({entity.Code})", entity.Code, "CRITICAL");

                await context.SaveChangesAsync();
                SuccessMessage = "Muhasebe dönemi başarıyla silindi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Dönem açma/kapatma/kilitleme yalnız Muhasebe Müdürü (admin veya ACC.PERIODS.MANAGE).
    /// Kapanmış dönemin yeniden açılması ve kilit, sistemin en hassas işlemidir — bu yüzden
    /// bunlar düzenleme yetkisinden AYRI bir manage yetkisiyle korunur.
    /// </summary>
    private bool DonemYonetebilirMi()
    {
        var auth = _serviceProvider.GetService<IAuthorizationService>();
        // Without a registered IAuthorizationService, management is denied; otherwise an admin or
        // a holder of the edit right on ACC.PERIODS.MANAGE passes.
        return auth != null && (auth.IsAdmin || auth.CanEdit("ACC.PERIODS.MANAGE"));
    }

    /// <summary>True ise yetkisiz — metot erkenden dönmeli. Yetki tespiti başarısız olduysa
    /// (DB erişilemedi) anlamlı mesaj gösterilir.</summary>
    private bool DonemKapisiKapali()
    {
        if (DonemYonetebilirMi()) return false;
        var auth = _serviceProvider.GetService<IAuthorizationService>();
        // The service is resolved again here only to choose between the load-failure message and
        // the missing-permission message.
        SetError(auth != null && auth.YuklemeBasarisiz
            ? "Yetkileriniz yüklenemedi (veritabanına ulaşılamadı). Çıkış yapıp yeniden giriniz."
            : "Muhasebe dönemi yönetme yetkiniz yok. Dönem açma/kapatma/kilitleme muhasebe müdürüne aittir.");
        return true;
    }

    [RelayCommand]
    private async Task OpenPeriodAsync(AccountingPeriod? item)
    {
        // The permission gate runs first, so an unauthorized user gets the permission message even
        // for an item that is already Open.
        if (DonemKapisiKapali()) return;

        // XAML'da Command, DataGridRow objesi (DataContext) üzerinden bağlı; bu yüzden item row'dan gelir
        var target = item ?? SelectedItem;
        if (target == null) return;

        // Every status other than Open passes this check, Locked included, and the status is set
        // straight to Open.
        if (target.Status == AccountingPeriodStatus.Open)
        {
            SetError("Bu dönem zaten açık.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // The status check above used the list's copy; the row that is changed and saved is
            // this freshly loaded one.
            var period = await context.AccountingPeriods.FindAsync(target.Id);
            if (period != null)
            {
                period.Status = AccountingPeriodStatus.Open;
                // Only the closing fields are reset on reopening.
                period.ClosedDate = null;
                period.ClosedBy = null;

                // Denetim izi: kapanan dönemin yeniden açılması kayıt altına alınır
                context.Denetle("Muhasebe", "Undo", "AccountingPeriods", period.Id,
                    $"Kapalı muhasebe dönemi yeniden açıldı: {period.Name} ({period.Code})",
                    period.Code, "INFO");

                await context.SaveChangesAsync();
            }

            SuccessMessage = $"'{target.Name}' dönemi başarıyla açıldı.";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Dönem açılırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClosePeriodAsync(AccountingPeriod? item)
    {
        if (DonemKapisiKapali()) return;

        // XAML'da Command, DataGridRow objesi (DataContext) üzerinden bağlı; bu yüzden item row'dan gelir
        var target = item ?? SelectedItem;
        if (target == null) return;

        if (target.Status == AccountingPeriodStatus.Closed || target.Status == AccountingPeriodStatus.Locked)
        {
            SetError("Bu dönem zaten kapalı.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // Dönem kapatılmadan önce "Taslak" kalmış hiçbir muhasebe fişi olmamalı
            var draftsCount = await context.LedgerTransactions
                .CountAsync(t => t.PeriodId == target.Id && t.Status == VoucherStatus.Draft);
            if (draftsCount > 0)
            {
                SetError($"Bu dönemde {draftsCount} adet onaylanmamış (taslak) fiş bulunmaktadır. Dönemi kapatmadan önce tüm fişleri onaylayın veya iptal edin.");
                return;
            }
            
            var period = await context.AccountingPeriods.FindAsync(target.Id);
            if (period != null)
            {
                period.Status = AccountingPeriodStatus.Closed;
                period.ClosedDate = DateTime.Now;
                // ClosedBy stays null if no IAuthService is registered or no user is signed in.
                period.ClosedBy = _serviceProvider.GetService<IAuthService>()?.CurrentUser?.Id;

                // Denetim izi: dönem kapatma en kritik eylemlerden
                context.Denetle("Muhasebe", "Complete", "AccountingPeriods", period.Id,
                    $"Muhasebe dönemi kapatıldı: {period.Name} ({period.Code})",
                    period.Code, "CRITICAL");

                await context.SaveChangesAsync();
            }

            SuccessMessage = $"'{target.Name}' dönemi başarıyla kapatıldı.";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Dönem kapatılırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LockPeriodAsync(AccountingPeriod? item)
    {
        if (DonemKapisiKapali()) return;

        // XAML'da Command, DataGridRow objesi (DataContext) üzerinden bağlı; bu yüzden item row'dan gelir
        var target = item ?? SelectedItem;
        if (target == null) return;

        // The Locked check comes before the Closed check so that an already-locked period gets its
        // own message; an Open period cannot skip straight to Locked.
        if (target.Status == AccountingPeriodStatus.Locked)
        {
            SetError("Bu dönem zaten kilitli.");
            return;
        }

        if (target.Status != AccountingPeriodStatus.Closed)
        {
            SetError("Yalnızca KAPALI dönemler kilitlenebilir. Önce dönemi kapatın.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            var period = await context.AccountingPeriods.FindAsync(target.Id);
            if (period != null)
            {
                // The ClosedDate and ClosedBy values from closing are kept, and the lock fields
                // are added on top of them.
                period.Status = AccountingPeriodStatus.Locked;
                period.LockedDate = DateTime.Now;
                period.LockedBy = _serviceProvider.GetService<IAuthService>()?.CurrentUser?.Id;

                // Denetim izi: mali denetim/izlenebilirlik
                context.Denetle("Muhasebe", "Confirm", "AccountingPeriods", period.Id,
                    $"Muhasebe dönemi kilitlendi (denetim izi): {period.Name} ({period.Code})",
                    period.Code, "CRITICAL");

                await context.SaveChangesAsync();
            }

            SuccessMessage = $"'{target.Name}' dönemi kilitlendi (denetim izi).";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Dönem kilitlenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UnlockPeriodAsync(AccountingPeriod? item)
    {
        if (DonemKapisiKapali()) return;

        // XAML'da Command, DataGridRow objesi (DataContext) üzerinden bağlı; bu yüzden item row'dan gelir
        var target = item ?? SelectedItem;
        if (target == null) return;

        // Unlocking applies only to Locked periods and always returns them to Closed, never to
        // Open; reopening needs OpenPeriodAsync afterward.
        if (target.Status != AccountingPeriodStatus.Locked)
        {
            SetError("Yalnızca kilitli dönemlerin kilidi açılabilir.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            var period = await context.AccountingPeriods.FindAsync(target.Id);
            if (period != null)
            {
                // The closing fields are left as they were, so the period still records when and
                // by whom it was closed.
                period.Status = AccountingPeriodStatus.Closed;
                period.LockedDate = null;
                period.LockedBy = null;

                // Denetim izi: kilit açmak mali denetimde izlenir
                context.Denetle("Muhasebe", "Undo", "AccountingPeriods", period.Id,
                    $"Muhasebe döneminin kilidi açıldı (Kapalı duruma döndü): {period.Name} ({period.Code})",
                    period.Code, "INFO");

                await context.SaveChangesAsync();
            }

            SuccessMessage = $"'{target.Name}' döneminin kilidi açıldı (Kapalı duruma döndü).";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Kilit açılırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The search task is discarded, so the setter returns without waiting; a quick series of
    /// changes can start overlapping searches.
    /// </summary>
    partial void OnSelectedYearChanged(int? value) => _ = SearchAsync();

    partial void OnSelectedStatusChanged(string? value) => _ = SearchAsync();

    public static string GetPeriodStatusText(AccountingPeriodStatus status)
    {
        // Any status without a Turkish label here falls back to the enum member name.
        return status switch
        {
            AccountingPeriodStatus.Open => "Açık",
            AccountingPeriodStatus.Closed => "Kapalı",
            AccountingPeriodStatus.Locked => "Kilitli",
            _ => status.ToString()
        };
    }
}
