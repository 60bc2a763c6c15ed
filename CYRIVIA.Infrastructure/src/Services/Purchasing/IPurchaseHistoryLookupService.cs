using CYRIVIA.Application.Common;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Both lookups return purchase history details; one is keyed by stock item, the other matches free
/// text on requisition lines.
/// </summary>
public interface IPurchaseHistoryLookupService
{
    /// <summary>
    /// Belirli bir stok kaleminin son satın alma fiyatı/tedarikçisi.
    /// </summary>
    Task<PurchaseHistoryInfo> GetForProductAsync(int productId, CancellationToken ct = default);

    /// <summary>
    /// Serbest metin talep satırı için satın alma geçmişi araması.
    /// </summary>
    Task<PurchaseHistoryInfo> GetForFreeTextAsync(string searchText, CancellationToken ct = default);
}
