/*
 * Manages notification templates on the shared list-page base and shows recent send records beside
 * them. The first statistics load also loads the active channels. The channel picker, the channel
 * count and the new-template default all read that list. The statistics count templates, active
 * templates, channels and sends in the last seven days, and the fifty newest log rows are read
 * again on every load. New templates default to the first channel and the first priority; saving
 * needs a code, a name and a channel.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Notification;

/// <summary>
/// Bildirim yönetimi: the notification templates (code, channel, category, priority, subject and
/// body, trigger event); listed, added, changed and set passive in the modal form. The last sent
/// notifications (NotificationLogs) are shown beside them.
/// </summary>
public partial class NotificationsViewModel : ModernListPageViewModel<NotificationTemplate>
{
    [ObservableProperty] private ObservableCollection<NotificationChannel> _channels = new();
    [ObservableProperty] private ObservableCollection<NotificationLog> _recentLogs = new();

    /// <summary>
    /// Every member of each enum, in the order Enum.GetValues returns them, for the category and
    /// priority pickers.
    /// </summary>
    public NotificationCategory[] Categories { get; } = Enum.GetValues<NotificationCategory>();
    public NotificationPriority[] Priorities { get; } = Enum.GetValues<NotificationPriority>();

    public override string RequiredPermissionCode => "NOTIF.MANAGE.VIEW";

    public NotificationsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Bildirim Yönetimi", "Bildirim şablonları, kanalları ve gönderim kayıtları", "BellCog")
    {
        ConfigureStatistics("Şablon", "Counter", StatColorInfo, "Aktif", "CheckCircle", StatColorSuccess,
            "Kanal", "Send", StatColorWarning, "Gönderim (7 gün)", "History", StatColorAccent);
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Channels = new ObservableCollection<NotificationChannel>(await context.NotificationChannels.AsNoTracking()
            .Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync());
    }

    protected override async Task LoadStatisticsAsync()
    {
        // The view starts with LoadDataCommand, so the channel list is loaded with the first page.
        if (!IsLookupsLoaded) { await LoadLookupsAsync(); IsLookupsLoaded = true; }
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The cutoff is seven days before the current UTC time and is compared with CreatedDate as
        // it is stored.
        var since = DateTime.UtcNow.AddDays(-7);
        Statistic1Count = TotalCount;
        // Counts active, non-deleted templates over the whole table, whatever the current search
        // text is.
        Statistic2Count = await context.NotificationTemplates.CountAsync(t => t.IsActive && !t.IsDeleted);
        Statistic3Count = Channels.Count;
        Statistic4Count = await context.NotificationLogs.CountAsync(l => l.CreatedDate >= since);
        // The fifty newest log rows by CreatedDate, across all templates and channels.
        RecentLogs = new ObservableCollection<NotificationLog>(await context.NotificationLogs.AsNoTracking()
            .OrderByDescending(l => l.CreatedDate).Take(50).ToListAsync());
        IsDataInitialized = true;
    }

    protected override IQueryable<NotificationTemplate> GetBaseQuery(CyriviaDbContext context) =>
        context.NotificationTemplates.AsNoTracking().Where(t => !t.IsDeleted);

    protected override IQueryable<NotificationTemplate> ApplySearchFilter(IQueryable<NotificationTemplate> query, string searchText)
    {
        // Both sides are lowered so the match ignores case: a search for "ORDER" finds a name
        // containing "Order".
        var s = searchText.ToLower();
        return query.Where(t => t.Code.ToLower().Contains(s) || t.Name.ToLower().Contains(s) || t.Subject.ToLower().Contains(s));
    }

    protected override Expression<Func<NotificationTemplate, object>> GetDefaultOrderExpression() => t => t.Code;

    protected override NotificationTemplate CreateNewEntity() => new()
    {
        IsActive = true,
        ChannelId = Channels.FirstOrDefault()?.Id ?? 0,
        DefaultPriority = Priorities.FirstOrDefault()
    };

    /// <summary>
    /// Copies the fields one by one into a new instance. A field not listed here, such as
    /// IsDeleted, takes its default value in the copy.
    /// </summary>
    protected override NotificationTemplate CloneEntity(NotificationTemplate s) => new()
    {
        Id = s.Id, Code = s.Code, Name = s.Name, Description = s.Description, Category = s.Category,
        DefaultPriority = s.DefaultPriority, ChannelId = s.ChannelId, Subject = s.Subject, Body = s.Body,
        Variables = s.Variables, TriggerEvent = s.TriggerEvent, ExpiresInHours = s.ExpiresInHours,
        IsScheduled = s.IsScheduled, RecurrenceType = s.RecurrenceType, RecurrencePattern = s.RecurrencePattern,
        RequiresConfirmation = s.RequiresConfirmation, ActionUrl = s.ActionUrl, ActionLabel = s.ActionLabel,
        IsActive = s.IsActive
    };

    protected override bool ValidateEntity(NotificationTemplate e)
    {
        // Code and name must contain more than whitespace. The checks run in order and stop at the
        // first failure.
        if (string.IsNullOrWhiteSpace(e.Code) || string.IsNullOrWhiteSpace(e.Name)) { SetError("Kod ve ad boş olamaz!"); return false; }
        if (e.ChannelId <= 0) { SetError("Kanal seçilmelidir!"); return false; }
        return true;
    }
}
