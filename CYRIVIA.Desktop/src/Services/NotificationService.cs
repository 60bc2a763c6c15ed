using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services;

/// <summary>In-app notifications sent from the desktop, on behalf of the signed-in user.</summary>
public interface INotificationService
{
    /// <summary>Sends to every active holder of the role (by role code, e.g. "ADMIN").</summary>
    Task SendToRoleAsync(string roleCode, string subject, string body,
        NotificationCategory category, NotificationPriority priority);
}

public class NotificationService : INotificationService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _services;

    public NotificationService(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider services)
    {
        _contextFactory = contextFactory;
        _services = services;
    }

    public Task SendToRoleAsync(string roleCode, string subject, string body,
        NotificationCategory category, NotificationPriority priority)
    {
        var sender = (_services.GetService(typeof(IAuthService)) as IAuthService)?.CurrentUser?.Id;
        return RoleNotifier.SendToRoleAsync(_contextFactory, roleCode, subject, body, category, priority,
            senderUserId: sender);
    }
}
