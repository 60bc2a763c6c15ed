using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

// =================================================================
// Şube toplu sipariş
// =================================================================
public interface IBranchBulkOrderService
{
    /// <summary>Seçili müşteri, şube ve ürünler için tarih aralığındaki salt okunur referans verisini yükler.</summary>
    Task<List<BranchBulkOrderReferenceDto>> LoadReferenceAsync(int customerId,
        IReadOnlyList<int> branchIds, IReadOnlyList<int> productIds,
        DateTime start, DateTime endExclusive, CancellationToken ct = default);

    /// <summary>Toplu siparişi kaydeder; ilerleme isteğe bağlı olarak bildirilir.</summary>
    Task<BranchBulkOrderResult> CommitAsync(BranchBulkOrderCommitOptions options,
        IProgress<BranchBulkOrderCommitProgress>? progress = null, CancellationToken ct = default);
}
