/*
 * Models internal mail as a message record plus one recipient record per addressee, so sending to
 * several users creates several recipient rows under one message.
 */
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Domain.Entities.Communication;

/// <summary>
/// Kullanıcılar arası iç mesaj; yanıtlar ParentMessageId ile asıl mesaja bağlanır.
/// </summary>
public class InternalMessage : BaseEntity
{
    public int SenderId { get; set; }
    public virtual User? Sender { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// New messages default to the GENERAL category and NORMAL priority unless set.
    /// </summary>
    public MessageCategory Category { get; set; } = MessageCategory.GENERAL;
    public MessagePriority Priority { get; set; } = MessagePriority.NORMAL;
    public int? ParentMessageId { get; set; }
    public virtual InternalMessage? ParentMessage { get; set; }
    /// <summary>
    /// RelatedEntityType and RelatedEntityId form a loose reference to any record, with no
    /// navigation property or type check.
    /// </summary>
    public string? RelatedEntityType { get; set; }
    public int? RelatedEntityId { get; set; }
    /// <summary>
    /// Recipients starts as an empty list, so callers can add recipients without creating the
    /// collection.
    /// </summary>
    public virtual ICollection<InternalMessageRecipient> Recipients { get; set; } = new List<InternalMessageRecipient>();
}

/// <summary>
/// Bir iç mesajın alıcısı; okundu/arşiv durumu alıcı başınadır.
/// </summary>
public class InternalMessageRecipient : BaseEntity
{
    public int MessageId { get; set; }
    public virtual InternalMessage Message { get; set; } = null!;
    public int RecipientUserId { get; set; }
    public virtual User? RecipientUser { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool IsArchived { get; set; }
}
