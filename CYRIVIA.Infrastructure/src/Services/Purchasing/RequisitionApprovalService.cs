/*
 * Runs the purchase requisition approval workflow: a submit step followed by a single
 * approve-or-reject decision. Each public method opens its own context and transaction. It asks
 * CyriviaDbContext.TrySetStateAsync for a filtered state change, where the filter encodes the
 * allowed source status and, for a decision, that the decider is not the requester. When that call
 * reports false, the method re-reads the current status and turns it into a specific failure
 * message. After a commit, InfoAsync loads a summary that is returned to the caller and used to
 * notify either the ADMIN role (on submit) or the requester (on approve or reject).
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Satınalma talebi onay akışı. (Satis.md §7.3, §12.2)
///
/// SATIŞ ONAY akışı gibi HER KALEM AYRI AYRI değil, TÜM TALEP TEK
/// KARAR olarak verilir — uygulama kararı (Satis.md §10.9 ile aynı
/// mantık): "bu talebin T tutarına kadarlık kısmı onaylandı"
/// anlamsız, talep ya tamamen onaylanır ya reddedilir.
///
/// Durum makinası: Departman/Direktör/Admin SUBMIT eder (Taslak→
/// Gönderildi), Amir APPROVE/REJECT (Gönderildi→Onaylandı/Reddedildi).
/// Kendi talebini onaylayamaz. Bütünlük kuralı TrySetState'in
/// Log + ExecuteUpdateAsync condition'ıyla.
///
/// Bildirim: gönderim, onay ve red sonrası bir bildirim kaydı
/// oluşturulur. Bildirim hataları transaction'ı geri almaz.
/// </summary>
public sealed class RequisitionApprovalService : IRequisitionApprovalService
{
    /// <summary>
    /// Only the factory is stored, and every method creates and disposes its own context, so no
    /// context or transaction outlives a single call.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public RequisitionApprovalService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<Result<RequisitionActionInfo>> SubmitAsync(
        int requisitionId, int userId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var simdi = DateTime.UtcNow;

        await using var transaction = await context.Database.BeginTransactionAsync(ct);

        // Projecting !IsDeleted and taking FirstOrDefault gives false both for a missing row and
        // for a soft-deleted one, so both cases get the same "not found" result.
        var mevcutDurum = await context.PurchaseRequisitions
            .Where(r => r.Id == requisitionId)
            .Select(r => !r.IsDeleted)
            .FirstOrDefaultAsync(ct);
        if (!mevcutDurum)
            return Result<RequisitionActionInfo>.Fail("Talep bulunamadı.");

        // Draft and Rejected are both accepted as source states, so a rejected requisition can be
        // resubmitted without a separate reset step. On a false result the method returns before
        // CommitAsync and the transaction is disposed uncommitted.
        if (!await CyriviaDbContext.TrySetStateAsync(context, transaction, requisitionId, "PurchaseRequisition",
                from: context.Set<PurchaseRequisition>()
                    .Where(r => r.Id == requisitionId && !r.IsDeleted
                        && (r.Status == RequisitionStatus.Draft || r.Status == RequisitionStatus.Rejected)),
                configure: r =>
                {
                    r.Status = RequisitionStatus.Submitted;
                    r.ModifiedBy = userId;
                    r.ModifiedDate = simdi;
                }))
        {
            // TrySetState loglama + "bitmiş talep" ayrımı (Konsolidasyon)
            // The status is read first and the message built in memory; EF cannot project
            // Result instances inside the query.
            return (await context.PurchaseRequisitions
                .AsNoTracking()
                .Where(r => r.Id == requisitionId && !r.IsDeleted)
                .Select(r => new { r.Status })
                .ToListAsync(ct))
                .Select(r => r.Status == RequisitionStatus.Converted
                    ? Result<RequisitionActionInfo>.Fail("Bu talep konsolide edilmiş, tekrar gönderilemez.")
                    : Result<RequisitionActionInfo>.Fail(
                        $"Bu talep şu an {r.Status} durumunda, gönderilemez."))
                .FirstOrDefault();
        }
        // The commit comes before InfoAsync and the notification, so the status change is already
        // committed before any notification is attempted.
        await transaction.CommitAsync(ct);

        // The summary is read on the same context after the commit; the successful transition has
        // just matched this row, so it is present for InfoAsync's FirstAsync.
        var bilgi = await InfoAsync(context, requisitionId, ct);

        // The notification priority follows the request: Urgent stays Urgent, High becomes
        // High, and everything else becomes Normal.
        await RoleNotifier.SendToRoleAsync(_contextFactory, "ADMIN",
            $"Satın alma talebi gönderildi: {bilgi.RequisitionNumber}",
            $"{bilgi.DepartmentName} tarafından gönderilen talep onayınızı bekliyor. (Öncelik: {PriorityText(bilgi.Priority)})",
            NotificationCategory.Order,
            bilgi.Priority == RequisitionPriority.Urgent
                ? NotificationPriority.Urgent
                : bilgi.Priority == RequisitionPriority.High
                    ? NotificationPriority.High
                    : NotificationPriority.Normal,
            nameof(PurchaseRequisition), requisitionId, bilgi.RequisitionNumber, userId, ct);
        return Result<RequisitionActionInfo>.Ok(bilgi);
    }

    private static readonly string[] OnayciRolleri = new[] { "MANAGER", "ADMIN" };

    /// <summary>
    /// Approval only moves Submitted to Approved, and it records the approver and the time in
    /// ApprovedById and ApprovalDate.
    /// </summary>
    public async Task<Result<RequisitionActionInfo>> ApproveAsync(
        int requisitionId, int approverUserId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var simdi = DateTime.UtcNow;

        await using var transaction = await context.Database.BeginTransactionAsync(ct);

        // The filter leaves out the requester, so a self-approval matches no row. On failure the
        // follow-up read can then tell the causes apart: a row that is still Submitted can only
        // have failed the requester check, which gives the self-approval message, while Converted
        // and every other status get their own texts.
        if (!await CyriviaDbContext.TrySetStateAsync(context, transaction, requisitionId, "PurchaseRequisition",
                from: context.Set<PurchaseRequisition>()
                    .Where(r => r.Id == requisitionId && !r.IsDeleted
                        && r.Status == RequisitionStatus.Submitted
                        && r.RequestedById != approverUserId),
                configure: r =>
                {
                    r.Status = RequisitionStatus.Approved;
                    r.ApprovedById = approverUserId;
                    r.ApprovalDate = simdi;
                }))
        {
            // Bitmiş/konsolide talep vs. ayırt edici mesaj.
            // The status is read first and the message built in memory; EF cannot project
            // Result instances inside the query.
            return (await context.PurchaseRequisitions
                .AsNoTracking()
                .Where(r => r.Id == requisitionId && !r.IsDeleted)
                .Select(r => new { r.Status })
                .ToListAsync(ct))
                .Select(r => r.Status == RequisitionStatus.Submitted
                    ? Result<RequisitionActionInfo>.Fail("Kendi talebinizi onaylayamazsınız.")
                    : r.Status == RequisitionStatus.Converted
                        ? Result<RequisitionActionInfo>.Fail("Bu talep konsolide edilmiş, onaylanamaz.")
                        : Result<RequisitionActionInfo>.Fail(
                            $"Yalnızca gönderilmiş talepler onaylanabilir (mevcut: {r.Status})."))
                .FirstOrDefault();
        }
        await transaction.CommitAsync(ct);

        var bilgi = await InfoAsync(context, requisitionId, ct);
        // The number of detail rows is used only in the notification text; for example, 4 rows
        // gives "(4 kalem)".
        var kalemSatiri = await context.PurchaseRequisitionDetails
            .Where(d => d.RequisitionId == requisitionId)
            .CountAsync(ct);

        // The requester is notified with the approver passed as the acting user. Priority is fixed
        // at Normal here, unlike submit, which maps it from the requisition's priority.
        await RoleNotifier.SendToUserAsync(_contextFactory, bilgi.RequestedById,
            $"Satın alma talebi onaylandı: {bilgi.RequisitionNumber}",
            $"{bilgi.DepartmentName} talebi onaylandı ({kalemSatiri} kalem) — sipariş oluşturma için hazır.",
            NotificationCategory.Order, NotificationPriority.Normal,
            nameof(PurchaseRequisition), requisitionId, bilgi.RequisitionNumber, approverUserId, ct);

        return Result<RequisitionActionInfo>.Ok(bilgi);
    }

    /// <summary>
    /// Rejection uses the same guard as approval (Submitted only, not the decider's own request)
    /// and maps failures to messages in the same way. It also fills ApprovedById and ApprovalDate,
    /// so those fields record whoever decided, not only an approver.
    /// </summary>
    public async Task<Result<RequisitionActionInfo>> RejectAsync(
        int requisitionId, int approverUserId, string reason, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var simdi = DateTime.UtcNow;

        await using var transaction = await context.Database.BeginTransactionAsync(ct);

        if (!await CyriviaDbContext.TrySetStateAsync(context, transaction, requisitionId, "PurchaseRequisition",
                from: context.Set<PurchaseRequisition>()
                    .Where(r => r.Id == requisitionId && !r.IsDeleted
                        && r.Status == RequisitionStatus.Submitted
                        && r.RequestedById != approverUserId),
                configure: r =>
                {
                    r.Status = RequisitionStatus.Rejected;
                    r.ApprovedById = approverUserId;
                    r.ApprovalDate = simdi;
                    r.RejectionReason = reason;
                    // The reason is appended to any existing notes with a space separator. For
                    // example, Notes "acil" with reason "bütçe" becomes "acil Red nedeni: bütçe",
                    // and null Notes becomes just "Red nedeni: bütçe".
                    r.Notes = (r.Notes == null ? "" : r.Notes + " ") + $"Red nedeni: {reason}";
                }))
        {
            // Bitmiş/konsolide talep vs. ayırt edici mesaj.
            // The status is read first and the message built in memory; EF cannot project
            // Result instances inside the query.
            return (await context.PurchaseRequisitions
                .AsNoTracking()
                .Where(r => r.Id == requisitionId && !r.IsDeleted)
                .Select(r => new { r.Status })
                .ToListAsync(ct))
                .Select(r => r.Status == RequisitionStatus.Submitted
                    ? Result<RequisitionActionInfo>.Fail("Kendi talebinizi reddedemezsiniz.")
                    : r.Status == RequisitionStatus.Converted
                        ? Result<RequisitionActionInfo>.Fail("Bu talep konsolide edilmiş, reddedilemez.")
                        : Result<RequisitionActionInfo>.Fail(
                            $"Yalnızca gönderilmiş talepler reddedilebilir (mevcut: {r.Status})."))
                .FirstOrDefault();
        }
        await transaction.CommitAsync(ct);

        var bilgi = await InfoAsync(context, requisitionId, ct);
        await RoleNotifier.SendToUserAsync(_contextFactory, bilgi.RequestedById,
            $"Satın alma talebi reddedildi: {bilgi.RequisitionNumber}",
            $"{bilgi.DepartmentName} talebi reddedildi. Gerekçe: {reason}",
            NotificationCategory.Order, NotificationPriority.Normal,
            nameof(PurchaseRequisition), requisitionId, bilgi.RequisitionNumber, approverUserId, ct);

        return Result<RequisitionActionInfo>.Ok(bilgi);
    }

    /// <summary>
    /// FirstAsync throws if no row matches. Every caller reaches this only after a committed
    /// transition on the same id, and the query reads the department name through the navigation
    /// inside the projection.
    /// </summary>
    private static async Task<RequisitionActionInfo> InfoAsync(CyriviaDbContext context, int requisitionId, CancellationToken ct) =>
        await context.PurchaseRequisitions
            .AsNoTracking()
            .Where(r => r.Id == requisitionId)
            .Select(r => new RequisitionActionInfo
            {
                RequisitionId = r.Id,
                RequisitionNumber = r.RequisitionNumber,
                RequestedById = r.RequestedById,
                DepartmentName = r.Department!.DepartmentName,
                Priority = r.Priority,
            })
            .FirstAsync(ct);

    /// <summary>
    /// Turns the priority into the label shown in the submit notification; a value outside the four
    /// listed cases falls back to the enum's own name.
    /// </summary>
    private static string PriorityText(RequisitionPriority p) => p switch
    {
        RequisitionPriority.Low => "Düşük",
        RequisitionPriority.Normal => "Normal",
        RequisitionPriority.High => "Yüksek",
        RequisitionPriority.Urgent => "Acil",
        _ => p.ToString(),
    };
}
