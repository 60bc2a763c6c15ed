using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Purchasing;

/// <summary>
/// Mal kabulün geri alınması: ön izleme ve geri alma
/// </summary>
public interface IGoodsReceiptRollbackService
{
    Task<Result<GoodsReceiptRollbackPreview>> PreviewAsync(int receiptId, CancellationToken ct = default);
    Task<Result<string>> RollbackAsync(int receiptId, int userId, CancellationToken ct = default);
}
