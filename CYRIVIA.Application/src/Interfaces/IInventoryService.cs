using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;

namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Depo stoğu: ürün bazında stok özeti ve stok hareketi kaydı.
/// </summary>
public interface IInventoryService
{
    Task<Result<IEnumerable<InventorySummaryDto>>> GetInventorySummaryAsync(int warehouseId, CancellationToken cancellationToken = default);
    Task<Result<InventoryTransactionDto>> RecordTransactionAsync(InventoryTransactionDto transaction, CancellationToken cancellationToken = default);
}
