using System;

namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim grup üyeliği.
/// Grubun statik (manuel) üyeleri.
/// </summary>
public class NotificationGroupMember : BaseEntity
{
    /// <summary>Hangi gruba ait</summary>
    public int GroupId { get; set; }

    /// <summary>Navigation</summary>
    public virtual NotificationGroup? Group { get; set; }

    /// <summary>Üye kullanıcı Id</summary>
    public int UserId { get; set; }

    /// <summary>Üyeliğin eklenme tarihi</summary>
    public DateTime JoinedAt { get; set; } = DateTime.Now;

    /// <summary>Üye grubu yönetebilir mi?</summary>
    public bool CanManage { get; set; }
}
