/*
 * Runs an internal messaging page: it loads summary counts and one page of either the current
 * user's inbox or sent messages, and it lets the user write, reply to, delete or archive messages.
 * Each operation opens its own short-lived DbContext from the factory, so no tracked entities are
 * shared between calls. LoadDataAsync is the single refresh path. Filter, folder and paging
 * changes reset or adjust CurrentPage and then call it, and it picks the inbox or sent loader from
 * SelectedFolder. Selection properties feed SelectedMessageDetail, which ReplyAsync reads to
 * prefill the compose fields that SendMessageAsync saves.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Communication;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Desktop.ViewModels.Communication;

public partial class MessagesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;

    public override string? RequiredPermissionCode => null;

    /// <summary>
    /// Index 0 of this array matches SelectedFolder == 0, which LoadDataAsync treats as the inbox;
    /// any other index loads sent messages.
    /// </summary>
    public string[] FolderOptions { get; } = { "Gelen Kutusu", "Gonderilenler" };
    /// <summary>
    /// These strings must match the cases in ParseCategory exactly, or choosing them applies no
    /// category filter.
    /// </summary>
    public string[] CategoryFilterOptions { get; } = { "Genel", "Acil", "Istek", "Bilgi", "Soru" };

    /// <summary>
    /// Holds recipient rows, one per message addressed to the user, so per-user read, deleted and
    /// archived flags travel with each entry.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<InternalMessageRecipient> _inboxMessages = new();

    [ObservableProperty]
    private ObservableCollection<InternalMessage> _sentMessages = new();

    [ObservableProperty]
    private InternalMessageRecipient? _selectedInboxMessage;

    [ObservableProperty]
    private InternalMessage? _selectedSentMessage;

    /// <summary>
    /// Shared detail pane target, fed by both the inbox and the sent selection handlers, and used
    /// by ReplyAsync as the message being answered.
    /// </summary>
    [ObservableProperty]
    private InternalMessage? _selectedMessageDetail;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// 0 selects the inbox and any other value selects sent messages; see OnSelectedFolderChanged.
    /// </summary>
    [ObservableProperty]
    private int _selectedFolder;

    [ObservableProperty]
    private string? _selectedCategory;

    // COMPOSE
    [ObservableProperty]
    private bool _isComposing;

    [ObservableProperty]
    private string _newSubject = string.Empty;

    [ObservableProperty]
    private string _newBody = string.Empty;

    [ObservableProperty]
    private MessageCategory _newCategory = MessageCategory.GENERAL;

    [ObservableProperty]
    private MessagePriority _newPriority = MessagePriority.NORMAL;

    [ObservableProperty]
    private ObservableCollection<User> _availableUsers = new();

    [ObservableProperty]
    private ObservableCollection<User> _selectedRecipients = new();

    [ObservableProperty]
    private User? _selectedAvailableUser;

    [ObservableProperty]
    private bool _isReply;

    /// <summary>
    /// Saved as ParentMessageId on send; it stays null for a new message.
    /// </summary>
    [ObservableProperty]
    private int? _replyToMessageId;

    // SUMMARY
    [ObservableProperty]
    private int _inboxCount;

    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty]
    private int _sentCount;

    [ObservableProperty]
    private int _todayCount;

    // PAGING
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Paging is one-based: CurrentPage 1 skips zero rows, and page n skips (n - 1) * PageSize
    /// rows.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private int _totalPages = 1;

    public MessagesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IAuthService authService)
        : base("Mesajlar", "Dahili mesajlasma sistemi", "EmailOutline")
    {
        _contextFactory = contextFactory;
        _authService = authService;
        // Starts the first load without awaiting it; LoadDataAsync catches its own exceptions, so
        // a failure shows as an error message rather than escaping the constructor.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // With no signed-in user nothing is queried, but the finally block still marks the
            // data as initialized and clears IsLoading.
            if (_authService.CurrentUser == null) return;

            var userId = _authService.CurrentUser.Id;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Summary counts
            var inboxQuery = context.InternalMessageRecipients
                .AsNoTracking()
                .Where(r => r.RecipientUserId == userId && !r.IsDeleted);

            // These counts cover every non-deleted inbox entry, archived ones included, because
            // inboxQuery has no IsArchived filter, unlike LoadInboxAsync.
            InboxCount = await inboxQuery.CountAsync();
            UnreadCount = await inboxQuery.Where(r => !r.IsRead).CountAsync();
            SentCount = await context.InternalMessages
                .AsNoTracking()
                .Where(m => m.SenderId == userId)
                .CountAsync();
            // Compares the recipient row's creation date with the local calendar day, so the count
            // resets at local midnight.
            TodayCount = await inboxQuery
                .Where(r => r.CreatedDate.Date == DateTime.Today)
                .CountAsync();

            if (SelectedFolder == 0)
                await LoadInboxAsync(context, userId);
            else
                await LoadSentAsync(context, userId);
        }
        catch (Exception ex)
        {
            SetError($"Mesajlar yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds the inbox query step by step: base filter, optional text search, optional category,
    /// then a count for TotalPages before fetching one ordered page with message and sender loaded.
    /// </summary>
    private async Task LoadInboxAsync(CyriviaDbContext context, int userId)
    {
        var query = context.InternalMessageRecipients
            .AsNoTracking()
            .Include(r => r.Message)
                .ThenInclude(m => m.Sender)
            .Where(r => r.RecipientUserId == userId && !r.IsDeleted && r.IsArchived != true);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // ILike is a case-insensitive LIKE on PostgreSQL, and the surrounding % signs make
            // each term a substring match on subject, body or the sender's first or last name.
            query = query.Where(r =>
                EF.Functions.ILike(r.Message.Subject, $"%{SearchText}%") ||
                EF.Functions.ILike(r.Message.Body, $"%{SearchText}%") ||
                EF.Functions.ILike(r.Message.Sender.FirstName, $"%{SearchText}%") ||
                EF.Functions.ILike(r.Message.Sender.LastName, $"%{SearchText}%"));
        }

        // Null from ParseCategory means no category filter.
        var catFilter = ParseCategory(SelectedCategory);
        if (catFilter.HasValue)
            query = query.Where(r => r.Message.Category == catFilter.Value);

        var totalCount = await query.CountAsync();
        // Example: 101 rows with PageSize 50 gives ceil(2.02) = 3 pages; 0 rows gives 0, which
        // Math.Max lifts to 1 so paging never shows zero pages.
        TotalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));

        var results = await query
            .OrderByDescending(r => r.Message.Priority == MessagePriority.HIGH || r.Message.Priority == MessagePriority.URGENT)
            .ThenByDescending(r => r.Message.CreatedDate)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        InboxMessages = new(results);
    }

    /// <summary>
    /// Loads messages the user sent, with recipients and their users, so the view can show who each
    /// message went to. Search here matches only subject and body.
    /// </summary>
    private async Task LoadSentAsync(CyriviaDbContext context, int userId)
    {
        var query = context.InternalMessages
            .AsNoTracking()
            .Include(m => m.Sender)
            .Include(m => m.Recipients)
                .ThenInclude(r => r.RecipientUser)
            .Where(m => m.SenderId == userId);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            query = query.Where(m =>
                EF.Functions.ILike(m.Subject, $"%{SearchText}%") ||
                EF.Functions.ILike(m.Body, $"%{SearchText}%"));
        }

        var totalCount = await query.CountAsync();
        TotalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));

        var results = await query
            .OrderByDescending(m => m.CreatedDate)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        SentMessages = new(results);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Moves back to page 1 so a narrower result set cannot leave CurrentPage beyond
        // TotalPages.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        // If a category was set, clearing it already starts a load through
        // OnSelectedCategoryChanged; the awaited load below then runs with page 1 and all filters
        // cleared.
        SelectedCategory = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    partial void OnSelectedInboxMessageChanged(InternalMessageRecipient? value)
    {
        if (value != null)
        {
            SelectedMessageDetail = value.Message;
            // Marking as read runs in the background, so the selection change does not wait for
            // the database.
            if (!value.IsRead)
                _ = MarkAsReadAsync(value);
        }
        else
        {
            SelectedMessageDetail = null;
        }
    }

    partial void OnSelectedSentMessageChanged(InternalMessage? value)
    {
        SelectedMessageDetail = value;
    }

    /// <summary>
    /// A folder switch resets to page 1 and clears the detail pane, because the old selection
    /// belongs to the other list.
    /// </summary>
    partial void OnSelectedFolderChanged(int value)
    {
        CurrentPage = 1;
        SelectedMessageDetail = null;
        _ = LoadDataAsync();
    }

    partial void OnSelectedCategoryChanged(string? value)
    {
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // TotalPages comes from the last load, so the page is only moved forward within the known
        // range.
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
    private async Task ComposeNewAsync()
    {
        IsComposing = true;
        IsReply = false;
        ReplyToMessageId = null;
        NewSubject = string.Empty;
        NewBody = string.Empty;
        NewCategory = MessageCategory.GENERAL;
        NewPriority = MessagePriority.NORMAL;
        // A fresh collection replaces the old recipient list instead of clearing it, so the view
        // rebinds to an empty list.
        SelectedRecipients = new();

        await LoadAvailableUsersAsync();
    }

    [RelayCommand]
    private async Task ReplyAsync()
    {
        // Replying needs a message in the detail pane; it can come from either folder.
        if (SelectedMessageDetail == null) return;

        IsComposing = true;
        IsReply = true;
        ReplyToMessageId = SelectedMessageDetail.Id;
        // The prefix is added each time, so replying to "RE: Plan" gives "RE: RE: Plan".
        NewSubject = $"RE: {SelectedMessageDetail.Subject}";
        NewBody = string.Empty;
        NewCategory = SelectedMessageDetail.Category;
        NewPriority = SelectedMessageDetail.Priority;
        // Recipients are not filled from the original message; the user must pick them before
        // SendMessageAsync will accept the reply.
        SelectedRecipients = new();

        await LoadAvailableUsersAsync();
    }

    /// <summary>
    /// Fills the recipient picker with active users other than the current user, sorted by first
    /// and then last name. Any exception leaves AvailableUsers as it was.
    /// </summary>
    private async Task LoadAvailableUsersAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var users = await context.Users
                .AsNoTracking()
                .Where(u => u.IsActive && u.Id != _authService.CurrentUser!.Id)
                .OrderBy(u => u.FirstName)
                .ThenBy(u => u.LastName)
                .ToListAsync();

            AvailableUsers = new(users);
        }
        catch { }
    }

    [RelayCommand]
    private void AddRecipient()
    {
        if (SelectedAvailableUser == null) return;
        // Recipients are compared by Id, so picking the same user twice adds them only once.
        if (SelectedRecipients.Any(r => r.Id == SelectedAvailableUser.Id)) return;

        SelectedRecipients.Add(SelectedAvailableUser);
    }

    [RelayCommand]
    private void RemoveRecipient(User user)
    {
        if (user == null) return;
        SelectedRecipients.Remove(user);
    }

    /// <summary>
    /// Checks for a signed-in user, a non-blank subject and at least one recipient before opening a
    /// context. Each failed check sets an error and returns without saving.
    /// </summary>
    [RelayCommand]
    private async Task SendMessageAsync()
    {
        if (_authService.CurrentUser == null) return;

        if (string.IsNullOrWhiteSpace(NewSubject))
        {
            SetError("Konu bos olamaz!");
            return;
        }

        if (SelectedRecipients.Count == 0)
        {
            SetError("En az bir alici secmelisiniz!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // The message and one recipient row per selected user are added as a single graph, so
            // one SaveChangesAsync inserts them all.
            var message = new InternalMessage
            {
                SenderId = _authService.CurrentUser.Id,
                Subject = NewSubject,
                Body = NewBody,
                Category = NewCategory,
                Priority = NewPriority,
                ParentMessageId = ReplyToMessageId,
                Recipients = SelectedRecipients.Select(u => new InternalMessageRecipient
                {
                    RecipientUserId = u.Id
                }).ToList()
            };

            context.InternalMessages.Add(message);
            await context.SaveChangesAsync();

            // Compose mode closes only after a successful save; on failure the form keeps its
            // contents and shows the error.
            IsComposing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Mesaj gonderilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelCompose()
    {
        IsComposing = false;
    }

    /// <summary>
    /// Sets the read flag through a fresh tracked entity found by primary key, then mirrors it on
    /// the in-memory row and lowers UnreadCount without reloading. Math.Max keeps the count from
    /// going below zero.
    /// </summary>
    private async Task MarkAsReadAsync(InternalMessageRecipient recipient)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var rec = await context.InternalMessageRecipients.FindAsync(recipient.Id);
            if (rec != null)
            {
                rec.IsRead = true;
                // Stored in local time, matching the DateTime.Today comparison used for
                // TodayCount.
                rec.ReadAt = DateTime.Now;
                await context.SaveChangesAsync();
                recipient.IsRead = true;
                UnreadCount = Math.Max(0, UnreadCount - 1);
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task DeleteMessageAsync()
    {
        // Only inbox entries can be deleted here; in the sent folder the command does nothing.
        if (SelectedFolder == 0 && SelectedInboxMessage != null)
        {
            var result = System.Windows.MessageBox.Show(
                "Bu mesaji silmek istediginizden emin misiniz?",
                "Silme Onayi",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                var rec = await context.InternalMessageRecipients.FindAsync(SelectedInboxMessage.Id);
                if (rec != null)
                {
                    // Deletion is a soft flag on this user's recipient row only, so the message
                    // stays for the sender and other recipients.
                    rec.IsDeleted = true;
                    await context.SaveChangesAsync();
                }
                await LoadDataAsync();
            }
            catch { }
        }
    }

    [RelayCommand]
    private async Task ArchiveMessageAsync()
    {
        if (SelectedFolder == 0 && SelectedInboxMessage != null)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                var rec = await context.InternalMessageRecipients.FindAsync(SelectedInboxMessage.Id);
                if (rec != null)
                {
                    // Archived rows are hidden from the inbox list by the IsArchived != true
                    // filter but still counted in InboxCount and UnreadCount.
                    rec.IsArchived = true;
                    await context.SaveChangesAsync();
                }
                await LoadDataAsync();
            }
            catch { }
        }
    }

    /// <summary>
    /// Turns a category filter label into its enum value; null or any unmatched text gives null,
    /// which LoadInboxAsync treats as no filter.
    /// </summary>
    private static MessageCategory? ParseCategory(string? text)
    {
        return text switch
        {
            "Genel" => MessageCategory.GENERAL,
            "Acil" => MessageCategory.URGENT,
            "Istek" => MessageCategory.REQUEST,
            "Bilgi" => MessageCategory.INFO,
            "Soru" => MessageCategory.QUESTION,
            _ => null
        };
    }

    /// <summary>
    /// Reverse of ParseCategory for display; a value without a case falls back to the enum member's
    /// name.
    /// </summary>
    public static string GetCategoryText(MessageCategory cat) => cat switch
    {
        MessageCategory.GENERAL => "Genel",
        MessageCategory.URGENT => "Acil",
        MessageCategory.REQUEST => "Istek",
        MessageCategory.INFO => "Bilgi",
        MessageCategory.QUESTION => "Soru",
        _ => cat.ToString()
    };

    /// <summary>
    /// Returns a hex color string for each category, with a fallback color for values that have no
    /// case.
    /// </summary>
    public static string GetCategoryColor(MessageCategory cat) => cat switch
    {
        MessageCategory.GENERAL => "#3B82F6",
        MessageCategory.URGENT => "#EF4444",
        MessageCategory.REQUEST => "#F59E0B",
        MessageCategory.INFO => "#10B981",
        MessageCategory.QUESTION => "#8B5CF6",
        _ => "#94A3B8"
    };

    /// <summary>
    /// Gives a display label for each priority; a value without a case shows the enum member's
    /// name.
    /// </summary>
    public static string GetPriorityText(MessagePriority priority) => priority switch
    {
        MessagePriority.LOW => "Dusuk",
        MessagePriority.NORMAL => "Normal",
        MessagePriority.HIGH => "Yuksek",
        MessagePriority.URGENT => "Acil",
        _ => priority.ToString()
    };

    /// <summary>
    /// Returns a hex color string for each priority; LOW and unmatched values share the same color.
    /// </summary>
    public static string GetPriorityColor(MessagePriority priority) => priority switch
    {
        MessagePriority.LOW => "#94A3B8",
        MessagePriority.NORMAL => "#3B82F6",
        MessagePriority.HIGH => "#F59E0B",
        MessagePriority.URGENT => "#EF4444",
        _ => "#94A3B8"
    };
}
