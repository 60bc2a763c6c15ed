/*
 * Contract for the requisition approval steps (submit, approve, reject), each returning a Result
 * that wraps RequisitionActionInfo.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

public interface IRequisitionApprovalService
{
    /// <summary>Talebi onaya gönderir.</summary>
    Task<Result<RequisitionActionInfo>> SubmitAsync(int requisitionId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Takes the approving user's id rather than the submitter's.
    /// </summary>
    Task<Result<RequisitionActionInfo>> ApproveAsync(int requisitionId, int approverUserId, CancellationToken ct = default);

    /// <summary>
    /// The reason is nullable, so a rejection can be recorded without one.
    /// </summary>
    Task<Result<RequisitionActionInfo>> RejectAsync(int requisitionId, int approverUserId, string? reason, CancellationToken ct = default);
}
