/*
 * Creates in-app notifications by writing one NotificationLog row and linking recipients to it
 * through UserNotification rows, either for a single active user or for every user holding an
 * active membership in a role. Each call opens its own context from the factory and disposes it on
 * return. The in-app channel is looked up on every call and inserted if no active one exists. The
 * log is saved before the link rows so that its database-generated Id can be used as their
 * NotificationLogId.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Notifications;

/// <summary>
/// Belirli bir role sahip kullanicilara in-app bildirim gonderir — NotificationLog + UserNotification kaydi olusturur.
/// </summary>
public static class RoleNotifier
{
    /// <summary>
    /// Belirli tek bir kullaniciya in-app bildirim gonderir.
    /// </summary>
    public static async Task SendToUserAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        int userId,
        string subject,
        string body,
        NotificationCategory category,
        NotificationPriority priority,
        string? relatedEntityType = null,
        int? relatedEntityId = null,
        string? referenceNumber = null,
        int? senderUserId = null,
        CancellationToken ct = default)
    {
        // Non-positive ids return at once, before any context is opened or anything is written.
        if (userId <= 0) return;

        await using var context = await contextFactory.CreateDbContextAsync(ct);
        var hedef = userId;
        // A user who is missing, inactive or soft-deleted gets no notification, and the method
        // returns without creating a channel or a log.
        var aktif = await context.Users.AnyAsync(u => u.Id == hedef && u.IsActive && !u.IsDeleted, ct);
        if (!aktif) return;

        // This may insert and save a new channel before the log is written.
        var channelId = await KanalIdAlAsync(context, ct);
        // Unlike the role variant, this log records the recipient in UserId. It is stored as Sent
        // with SentAt set at creation time.
        var log = new NotificationLog
        {
            ChannelId = channelId,
            UserId = userId,
            Subject = subject,
            Body = body,
            Category = category,
            Priority = priority,
            Status = NotificationStatus.Sent,
            SentAt = DateTime.UtcNow,
            RelatedEntityType = relatedEntityType,
            RelatedEntityId = relatedEntityId,
            ReferenceNumber = referenceNumber,
            CreatedBy = senderUserId,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };

        context.NotificationLogs.Add(log);
        // Saving here fills log.Id from the database; without it the link row below would carry an
        // unset Id.
        await context.SaveChangesAsync(ct);

        context.UserNotifications.Add(new UserNotification
        {
            UserId = userId,
            NotificationLogId = log.Id,
            IsRead = false,
            IsDeleted = false,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        });
        await context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the Id of the first active InApp channel. If there is none, it adds an INAPP channel
    /// flagged as default and saves it immediately so its Id is available.
    /// </summary>
    private static async Task<int> KanalIdAlAsync(CyriviaDbContext context, CancellationToken ct)
    {
        var channel = await context.NotificationChannels
            .FirstOrDefaultAsync(c => c.ChannelType == NotificationChannelType.InApp && c.IsActive, ct);
        if (channel is not null) return channel.Id;

        channel = new NotificationChannel
        {
            Code = "INAPP",
            Name = "Uygulama Ici Bildirim",
            ChannelType = NotificationChannelType.InApp,
            Description = "Uygulama ici bildirim kanali",
            IsDefault = true,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        context.NotificationChannels.Add(channel);
        await context.SaveChangesAsync(ct);
        return channel.Id;
    }

    /// <summary>
    /// Belirli bir role sahip aktif kullanicilara in-app bildirim gonderir.
    /// </summary>
    public static async Task SendToRoleAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        string roleCode,
        string subject,
        string body,
        NotificationCategory category,
        NotificationPriority priority,
        string? relatedEntityType = null,
        int? relatedEntityId = null,
        string? referenceNumber = null,
        int? senderUserId = null,
        CancellationToken ct = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(ct);

        var role = roleCode;
        // Distinct gives one entry per user, so a user with two active rows for the same role is
        // notified once. Only the UserRole IsActive flag is filtered here; the user's own IsActive
        // and IsDeleted flags are not checked.
        var userIds = await context.UserRoles
            .Include(ur => ur.Role)
            .Where(ur => ur.Role.RoleCode == role && ur.IsActive)
            .Select(ur => ur.UserId)
            .Distinct()
            .ToListAsync(ct);

        // With no recipients, nothing is written, not even a channel.
        if (userIds.Count == 0) return;

        // Kanal olarak InApp kanalini bul veya olustur
        var channel = await context.NotificationChannels
            .FirstOrDefaultAsync(c => c.ChannelType == NotificationChannelType.InApp && c.IsActive, ct);

        // This repeats the KanalIdAlAsync lookup-or-create logic inline.
        int channelId;
        if (channel is not null)
        {
            channelId = channel.Id;
        }
        else
        {
            channel = new NotificationChannel
            {
                Code = "INAPP",
                Name = "Uygulama Ici Bildirim",
                ChannelType = NotificationChannelType.InApp,
                Description = "Uygulama ici bildirim kanali",
                IsDefault = true,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            context.NotificationChannels.Add(channel);
            await context.SaveChangesAsync(ct);
            channelId = channel.Id;
        }

        // A single log with no UserId is shared by all recipients.
        var log = new NotificationLog
        {
            ChannelId = channelId,
            Subject = subject,
            Body = body,
            Category = category,
            Priority = priority,
            Status = NotificationStatus.Sent,
            SentAt = DateTime.UtcNow,
            RelatedEntityType = relatedEntityType,
            RelatedEntityId = relatedEntityId,
            ReferenceNumber = referenceNumber,
            CreatedBy = senderUserId,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };

        context.NotificationLogs.Add(log);
        await context.SaveChangesAsync(ct);

        // For example, three matching users produce three UserNotification rows that all point at
        // the same log.Id.
        foreach (var uid in userIds)
        {
            context.UserNotifications.Add(new UserNotification
            {
                UserId = uid,
                NotificationLogId = log.Id,
                IsRead = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        // All link rows are inserted in this one save.
        await context.SaveChangesAsync(ct);
    }
}
