using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Departman operatörlerinin açtığı IT / BAKIM / DEPO destek taleplerini kapsar.
/// Her ServiceRequest aynı anda ya IT ya BAKIM ya DEPO kuyruğunda durur,
/// ilgili ekibin üyeleri "Talep Kabul Et" ile <see cref="AssignedToUserId"/> üzerinden sahiplenir.
/// </summary>
public class ServiceRequest : BaseEntity
{
    /// <summary>İnsan tarafından okunur kod — örn. CYRIVIA-TR-2026-00042.</summary>
    public string RequestNumber { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string? Description { get; set; }

    public ServiceRequestType RequestType { get; set; } = ServiceRequestType.IT;
    /// <summary>
    /// New requests start Open, waiting in the queue for their RequestType until someone
    /// claims them.
    /// </summary>
    public ServiceRequestStatus Status { get; set; } = ServiceRequestStatus.Open;
    public ServiceRequestPriority Priority { get; set; } = ServiceRequestPriority.Normal;

    public int RequestedById { get; set; }
    /// <summary>
    /// Required navigation. RequestedById must point to an existing user.
    /// </summary>
    public User RequestedBy { get; set; } = null!;

    public int DepartmentId { get; set; }
    public Department Department { get; set; } = null!;

    /// <summary>Serbest metin — örn. "Hat 3".</summary>
    public string? Location { get; set; }

    /// <summary>Talebi sahiplenen kullanıcı.</summary>
    public int? AssignedToUserId { get; set; }
    public User? AssignedToUser { get; set; }

    public DateTime? ClaimedAt { get; set; }
    /// <summary>
    /// Kept apart from ClosedAt, so a request can be resolved and still stay open until it is
    /// closed.
    /// </summary>
    public DateTime? ResolvedAt { get; set; }
    public string? ResolutionNotes { get; set; }

    /// <summary>Talebin kapatıldığı an.</summary>
    public DateTime? ClosedAt { get; set; }
}
