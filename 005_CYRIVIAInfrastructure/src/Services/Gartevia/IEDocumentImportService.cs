namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gelen e-Belgelerin (e-Fatura / e-İrsaliye) sisteme aktarımı: ürün eşleştirme, eşleşme
/// öğrenme ve irsaliyeden mal kabul oluşturma.
/// </summary>
public interface IEDocumentImportService
{
    Task<List<ProductMatchResult>> MatchProductsAsync(List<IncomingLineItem> lines, int? supplierId = null, bool autoLearn = true, bool autoCreateUnits = false, bool isStockTaking = false);
    Task SaveProductMatchAsync(int businessPartnerId, string? supplierProductCode, string supplierProductName, int productId, string? debitAccountOverride = null);
    Task<bool> IsDespatchImportedAsync(string uuid);
    Task<string> NextAlternativeCodeAsync(int masterProductId, CancellationToken ct = default);
    Task LearnBranchMatchAsync(int supplierId, string matchKey, string? senderName, int branchId);
    Task<CYRIVIA.Application.Common.Result<int>> ImportEDespatchAsync(string uuid, List<ProductMatchResult> matchedLines, int supplierId, int warehouseId,
        string noteNumber, DateTime noteDate, string? vehiclePlate = null, string? driverName = null, string? carrierName = null,
        DateTime? shippedDate = null, int? purchaseOrderId = null, bool autoApprove = false, int? linkGoodsReceiptId = null,
        bool autoLinkReceipt = false, string? trailerPlate = null, string? driverTcNo = null, int userId = 0,
        IReadOnlyList<string?>? extraTrailerPlates = null, OverReceiptAction overReceiptAction = OverReceiptAction.None,
        IReadOnlyList<int>? purchaseOrderIds = null, bool autoMatchOrder = true, int? supplierBranchId = null);
}
