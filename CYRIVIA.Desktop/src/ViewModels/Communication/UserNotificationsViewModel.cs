/*
 * Drives a paged inbox of the signed-in user's notifications. LoadDataAsync builds an EF Core
 * query from the filter properties, then fills the page, the summary counts and the selection.
 * Each command that changes a row saves it through a short-lived context from the factory and then
 * reloads. Category, priority and read-status changes reload at once through their change
 * handlers, while search text and dates take effect only when a command reloads. Selecting a
 * notification exposes its log and marks it read, so a load that sets a selection can also write
 * to the database. Static helpers map priority and category values to display text and colors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Communication;

public partial class UserNotificationsViewModel : PageViewModel
{
    public override string? RequiredPermissionCode => null;

    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so entities held in
    /// Notifications are detached and are not tracked by later contexts.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;

    [ObservableProperty]
    private ObservableCollection<UserNotification> _notifications = new();

    [ObservableProperty]
    private UserNotification? _selectedNotification;

    [ObservableProperty]
    private NotificationLog? _selectedNotificationLog;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Holds an enum member name from CategoryOptions or null; any other non-blank text makes
    /// Enum.Parse throw during load, which ends in SetError.
    /// </summary>
    [ObservableProperty]
    private string? _selectedCategory;

    [ObservableProperty]
    private string? _selectedPriority;

    /// <summary>
    /// Must equal one of the ReadStatusOptions literals exactly, since LoadDataAsync compares
    /// strings; null, as set by ClearFiltersAsync, matches no branch and so applies no read-status
    /// filter, the same as "Tümü".
    /// </summary>
    [ObservableProperty]
    private string? _selectedReadStatus = "Tümü";

    [ObservableProperty]
    private DateTime? _dateFrom;

    [ObservableProperty]
    private DateTime? _dateTo;

    /// <summary>
    /// The unread, today and high-priority counts ignore the search, category, date and archive
    /// filters; only TotalCount follows them.
    /// </summary>
    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty]
    private int _todayCount;

    [ObservableProperty]
    private int _highPriorityCount;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// One-based; LoadDataAsync skips (CurrentPage - 1) * PageSize rows.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// When true the list shows only archived rows, otherwise only unarchived ones; the two sets
    /// are never shown together.
    /// </summary>
    [ObservableProperty]
    private bool _isArchiveMode;

    /// <summary>
    /// These literals are matched one by one in LoadDataAsync, so renaming one here needs the same
    /// change there.
    /// </summary>
    public string[] ReadStatusOptions => new[] { "Tümü", "Okunmamış", "Okunmuş", "Sabitlenmiş", "Yıldızlı" };
    /// <summary>
    /// Each entry must be spelled exactly as a NotificationCategory member, because the selected
    /// text is passed to Enum.Parse.
    /// </summary>
    public string[] CategoryOptions => new[]
    {
        "System", "Order", "Production", "Inventory", "Quality",
        "Maintenance", "HR", "Finance", "Customer", "Supplier",
        "Alert", "Reminder", "Approval", "Report"
    };

    /// <summary>
    /// Parsed the same way into NotificationPriority, so spelling must match the enum members.
    /// </summary>
    public string[] PriorityOptions => new[] { "Low", "Normal", "High", "Urgent" };

    public UserNotificationsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IAuthService authService)
        : base("Bildirimlerim", "Gelen bildirimler ve uyarilar", "BellOutline")
    {
        _contextFactory = contextFactory;
        _authService = authService;

        // Starts the first load without awaiting it; failures are caught inside LoadDataAsync and
        // surface through SetError rather than from the constructor.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        using (BeginLoading("Bildirimler yukleniyor..."))
        {
            try
            {
                // With no signed-in user the id falls back to 0, so only rows with UserId 0 would
                // match.
                var userId = _authService.CurrentUser?.Id ?? 0;

                await using var context = await _contextFactory.CreateDbContextAsync();

                // Build base query
                IQueryable<UserNotification> query = context.UserNotifications
                    .Where(un => un.UserId == userId && !un.IsDeleted);

                // Filter by archive mode
                query = query.Where(un => un.IsArchived == IsArchiveMode);

                // Search filter
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // Both sides are lowercased so the Contains test on subject and body ignores
                    // case.
                    var searchLower = SearchText.ToLower();
                    query = query.Where(un =>
                        un.NotificationLog.Subject.ToLower().Contains(searchLower) ||
                        un.NotificationLog.Body.ToLower().Contains(searchLower));
                }

                // Category filter
                if (!string.IsNullOrWhiteSpace(SelectedCategory))
                {
                    var categoryValue = Enum.Parse<NotificationCategory>(SelectedCategory);
                    query = query.Where(un => un.NotificationLog.Category == categoryValue);
                }

                // Priority filter
                if (!string.IsNullOrWhiteSpace(SelectedPriority))
                {
                    var priorityValue = Enum.Parse<NotificationPriority>(SelectedPriority);
                    query = query.Where(un => un.NotificationLog.Priority == priorityValue);
                }

                // Read status filter
                if (SelectedReadStatus != "Tümü")
                {
                    if (SelectedReadStatus == "Okunmamış")
                        query = query.Where(un => !un.IsRead);
                    else if (SelectedReadStatus == "Okunmuş")
                        query = query.Where(un => un.IsRead);
                    else if (SelectedReadStatus == "Sabitlenmiş")
                        query = query.Where(un => un.IsPinned);
                    else if (SelectedReadStatus == "Yıldızlı")
                        query = query.Where(un => un.IsStarred);
                }

                // Date range filter
                if (DateFrom.HasValue)
                    query = query.Where(un => un.CreatedDate >= DateFrom.Value);

                // The end day is included whole, so rows created later that same day still match.
                if (DateTo.HasValue)
                    query = query.Where(un => un.CreatedDate < DateTo.Value.Date.AddDays(1));

                // Calculate total count
                TotalCount = await query.CountAsync();

                // Calculate statistics (before pagination)
                UnreadCount = await context.UserNotifications
                    .Where(un => un.UserId == userId && !un.IsRead && !un.IsDeleted)
                    .CountAsync();

                // Compares only the date part of CreatedDate with the local DateTime.Today, so it
                // counts rows created since local midnight, whatever the active filters.
                TodayCount = await context.UserNotifications
                    .Where(un => un.UserId == userId &&
                                !un.IsDeleted &&
                                un.CreatedDate.Date == DateTime.Today)
                    .CountAsync();

                // High and Urgent together make up the high-priority count.
                HighPriorityCount = await context.UserNotifications
                    .Where(un => un.UserId == userId &&
                                !un.IsDeleted &&
                                (un.NotificationLog.Priority == NotificationPriority.High ||
                                 un.NotificationLog.Priority == NotificationPriority.Urgent))
                    .CountAsync();

                // Apply pagination and ordering
                var skip = (CurrentPage - 1) * PageSize;
                // Pinned rows sort first, then newest; ordering comes before Skip/Take so each
                // page is a fixed slice. Example: page 3 at size 50 skips 100 rows and takes rows
                // 101 to 150. Include loads NotificationLog so the detail pane and the helpers can
                // read it after the context is disposed.
                var list = await query
                    .Include(un => un.NotificationLog)
                    .OrderByDescending(un => un.IsPinned)
                    .ThenByDescending(un => un.CreatedDate)
                    .Skip(skip)
                    .Take(PageSize)
                    .ToListAsync();

                // TotalPages below is the ceiling of TotalCount / PageSize, with a floor of 1. For
                // example, 120 rows at size 50 gives 2.4, rounded up to 3. Zero rows still gives
                // 1, so the paging commands always see a valid range.
                Notifications = new ObservableCollection<UserNotification>(list);

                // Update pagination state
                TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));

                // Update selection
                if (Notifications.Any() && SelectedNotification == null)
                {
                    // With no prior selection the first row is picked, and through
                    // OnSelectedNotificationChanged it is marked read if unread.
                    SelectedNotification = Notifications.First();
                }
                else if (SelectedNotification != null)
                {
                    // The previous selection is matched by Id because the new load returns
                    // different instances. If that row is no longer on the page, the first row is
                    // taken instead, or null on an empty page.
                    var previousId = SelectedNotification.Id;
                    SelectedNotification = Notifications.FirstOrDefault(n => n.Id == previousId) ?? Notifications.FirstOrDefault();
                }

                ClearError();
            }
            catch (Exception ex)
            {
                // An exception raised before the collection is replaced leaves the previous list
                // shown and only sets the error message.
                SetError($"Bildirimler yuklenirken hata: {ex.Message}");
            }
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Search returns to the first page because the new filter may yield fewer pages.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Setting category, priority and read status each fires a change handler that starts its
        // own reload, before the awaited reload below.
        SearchText = string.Empty;
        SelectedCategory = null;
        SelectedPriority = null;
        SelectedReadStatus = null;
        DateFrom = null;
        DateTo = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Bounded by TotalPages from the most recent load.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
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
    private async Task MarkAsReadAsync(UserNotification notification)
    {
        // Already-read rows return early, so this path lowers UnreadCount at most once per row.
        if (notification == null || notification.IsRead)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Fetched again by key in a fresh context because the passed instance is not tracked.
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                userNotification.IsRead = true;
                userNotification.ReadAt = DateTime.Now;
                await context.SaveChangesAsync();

                // Update UI
                notification.IsRead = true;
                // The displayed instance is updated by hand so the list reflects the change
                // without a reload.
                notification.ReadAt = DateTime.Now;
                // Clamped so the count never drops below zero.
                UnreadCount = Math.Max(0, UnreadCount - 1);
            }
        }
        catch (Exception ex)
        {
            SetError($"Okundu isareti hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task TogglePinAsync(UserNotification notification)
    {
        if (notification == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                // The new value is flipped from the stored row, not from the displayed instance;
                // the reload then moves pinned rows to the top.
                userNotification.IsPinned = !userNotification.IsPinned;
                await context.SaveChangesAsync();
            }

            // Reloads even when the row was not found, which refreshes a list that may be out of
            // date.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Sabitleme isleminde hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ToggleStarAsync(UserNotification notification)
    {
        if (notification == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                // Flipped from the stored value; the reload updates the star and the "Yıldızlı"
                // filtered view.
                userNotification.IsStarred = !userNotification.IsStarred;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Yildizlama isleminde hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ArchiveAsync(UserNotification notification)
    {
        if (notification == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                // The row drops out of the normal list on reload, because LoadDataAsync keeps only
                // rows whose IsArchived equals IsArchiveMode.
                userNotification.IsArchived = true;
                userNotification.ArchivedAt = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Arsivleme isleminde hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task DeleteNotificationAsync(UserNotification notification)
    {
        if (notification == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                // Soft delete: the row stays in the table, but every query here excludes rows with
                // IsDeleted set.
                userNotification.IsDeleted = true;
                userNotification.DeletedAt = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Bildirim silinirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task MarkAllAsReadAsync()
    {
        if (_authService.CurrentUser == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Includes archived rows, since only the user, read and deleted flags are checked; all
            // matches are saved in one SaveChangesAsync.
            var unreadNotifications = await context.UserNotifications
                .Where(un => un.UserId == _authService.CurrentUser.Id && !un.IsRead && !un.IsDeleted)
                .ToListAsync();

            foreach (var notification in unreadNotifications)
            {
                notification.IsRead = true;
                notification.ReadAt = DateTime.Now;
            }

            await context.SaveChangesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Toplu okundu isleminde hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ToggleArchiveModeAsync()
    {
        // The page resets because the archived and unarchived lists have separate page counts.
        IsArchiveMode = !IsArchiveMode;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task UnarchiveAsync(UserNotification notification)
    {
        if (notification == null)
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var userNotification = await context.UserNotifications.FindAsync(notification.Id);

            if (userNotification != null)
            {
                // ArchivedAt is cleared together with the flag, so the row carries no archive
                // timestamp after it is restored.
                userNotification.IsArchived = false;
                userNotification.ArchivedAt = null;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Arsivden cikarma isleminde hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NavigateToRelatedEntity()
    {
        if (SelectedNotificationLog == null)
            return;

        var entityType = SelectedNotificationLog.RelatedEntityType;

        if (string.IsNullOrWhiteSpace(entityType))
            return;
    }

    /// <summary>
    /// Turkish labels for the view; unknown enum values fall back to the member name.
    /// </summary>
    public static string GetPriorityText(NotificationPriority priority)
    {
        return priority switch
        {
            NotificationPriority.Low => "Dusuk",
            NotificationPriority.Normal => "Normal",
            NotificationPriority.High => "Yuksek",
            NotificationPriority.Urgent => "Acil",
            _ => priority.ToString()
        };
    }

    /// <summary>
    /// Unknown values get the same color string as Low.
    /// </summary>
    public static string GetPriorityColor(NotificationPriority priority)
    {
        return priority switch
        {
            NotificationPriority.Low => "#94A3B8",
            NotificationPriority.Normal => "#3B82F6",
            NotificationPriority.High => "#F59E0B",
            NotificationPriority.Urgent => "#EF4444",
            _ => "#94A3B8"
        };
    }

    /// <summary>
    /// Turkish labels for the view; unknown values fall back to the member name.
    /// </summary>
    public static string GetCategoryText(NotificationCategory category)
    {
        return category switch
        {
            NotificationCategory.System => "Sistem",
            NotificationCategory.Order => "Siparis",
            NotificationCategory.Production => "Uretim",
            NotificationCategory.Inventory => "Stok",
            NotificationCategory.Quality => "Kalite",
            NotificationCategory.Maintenance => "Bakim",
            NotificationCategory.HR => "IK",
            NotificationCategory.Finance => "Finans",
            NotificationCategory.Customer => "Musteri",
            NotificationCategory.Supplier => "Tedarikci",
            NotificationCategory.Alert => "Uyari",
            NotificationCategory.Reminder => "Hatirlatma",
            NotificationCategory.Approval => "Onay",
            NotificationCategory.Report => "Rapor",
            _ => category.ToString()
        };
    }

    /// <summary>
    /// Some categories share a color, such as System and Supplier; unknown values get the same
    /// fallback color as unknown priorities.
    /// </summary>
    public static string GetCategoryColor(NotificationCategory category)
    {
        return category switch
        {
            NotificationCategory.System => "#8B5CF6",
            NotificationCategory.Order => "#3B82F6",
            NotificationCategory.Production => "#10B981",
            NotificationCategory.Inventory => "#F59E0B",
            NotificationCategory.Quality => "#EC4899",
            NotificationCategory.Maintenance => "#6366F1",
            NotificationCategory.HR => "#0EA5E9",
            NotificationCategory.Finance => "#F97316",
            NotificationCategory.Customer => "#14B8A6",
            NotificationCategory.Supplier => "#8B5CF6",
            NotificationCategory.Alert => "#EF4444",
            NotificationCategory.Reminder => "#3B82F6",
            NotificationCategory.Approval => "#A855F7",
            NotificationCategory.Report => "#6B7280",
            _ => "#94A3B8"
        };
    }

    // Property changed handlers
    partial void OnSelectedNotificationChanged(UserNotification? value)
    {
        // Runs for user clicks and also for the selection update at the end of LoadDataAsync.
        if (value != null)
        {
            SelectedNotificationLog = value.NotificationLog;

            // Auto-mark as read when selected
            if (!value.IsRead)
            {
                // Not awaited; MarkAsReadAsync handles its own errors and returns early for rows
                // that are already read.
                _ = MarkAsReadAsync(value);
            }
        }
        else
        {
            SelectedNotificationLog = null;
        }
    }

    partial void OnSelectedCategoryChanged(string? value)
    {
        // A changed filter restarts at page one and reloads without waiting, so several quick
        // changes can each start a load.
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    partial void OnSelectedPriorityChanged(string? value)
    {
        // Same restart-and-reload step as for category.
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    partial void OnSelectedReadStatusChanged(string? value)
    {
        // Same restart-and-reload step, which also runs when ClearFiltersAsync sets this to null.
        CurrentPage = 1;
        _ = LoadDataAsync();
    }
}
