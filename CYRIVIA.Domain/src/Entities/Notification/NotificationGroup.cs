using System.Collections.Generic;

namespace CYRIVIA.Domain.Entities.Notification;

/// <summary>
/// Bildirim grubu.
/// Grup üyeliği kuralları burada tanımlanır.
/// </summary>
public class NotificationGroup : BaseEntity
{
    /// <summary>Grubun benzersiz kodu (ör: "COPACK_TEAM", "DEPOT_ALERT", "ALL_USERS")</summary>
    public string Code { get; set; } = null!;

    /// <summary>Grubun gösterim adı (ör: "Copack Ekibi", "Depo Bildirimleri")</summary>
    public string Name { get; set; } = null!;

    /// <summary>Grubun açıklaması (ör: "Copack ile ilgili tüm bildirimleri alan kullanıcılar")</summary>
    public string? Description { get; set; }

    /// <summary>Bildirim kategorisi — gruptaki bildirimlerin kategorisi</summary>
    public NotificationCategory Category { get; set; }

    /// <summary>
    /// Dinamik üyelik kuralı (JSON formatında).
    /// Örnek: {"roles":["Admin","Purchasing"],"departments":["Copack"]}
    /// null ise sadece manuel eklenen üyeler gruba dahil.
    /// </summary>
    public string? MemberRule { get; set; }

    /// <summary>Navigation — gruptaki üyeler</summary>
    public virtual ICollection<NotificationGroupMember> Members { get; set; } = new List<NotificationGroupMember>();
}
