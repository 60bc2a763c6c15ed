/*
 * Defines how incoming e-invoices and e-despatches enter the system. Callers first match incoming
 * lines to products and can save or learn matches. The matched lines are then passed to one of the
 * import methods. Imports return the created record id in a Result. An imported e-invoice can be
 * reversed by UUID, and an accounting preview can be taken before saving.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gelen e-Belgelerin (e-Fatura / e-İrsaliye) sisteme aktarımı: ürün eşleştirme, eşleşme
/// öğrenme ve irsaliyeden mal kabul oluşturma.
/// </summary>
public interface IEDocumentImportService
{
    /// <summary>
    /// Produces one ProductMatchResult per incoming line for the import methods. autoLearn defaults
    /// to true and autoCreateUnits to false.
    /// </summary>
    Task<List<ProductMatchResult>> MatchProductsAsync(List<IncomingLineItem> lines, int? supplierId = null, bool autoLearn = true, bool autoCreateUnits = false, bool isStockTaking = false);
    /// <summary>
    /// Stores a supplier code or name mapping to a product, optionally with a debit account
    /// override.
    /// </summary>
    Task SaveProductMatchAsync(int businessPartnerId, string? supplierProductCode, string supplierProductName, int productId, string? debitAccountOverride = null);
    Task<bool> IsDespatchImportedAsync(string uuid);
    Task<string> NextAlternativeCodeAsync(int masterProductId, CancellationToken ct = default);
    /// <summary>
    /// Learns which supplier branch a match key points to.
    /// </summary>
    Task LearnBranchMatchAsync(int supplierId, string matchKey, string? senderName, int branchId);
    /// <summary>
    /// Creates a goods receipt from an e-despatch. Optional arguments cover transport data, order
    /// linking by one or several order ids, automatic order matching (on by default), approval,
    /// receipt linking and the over-receipt action.
    /// </summary>
    Task<CYRIVIA.Application.Common.Result<int>> ImportEDespatchAsync(string uuid, List<ProductMatchResult> matchedLines, int supplierId, int warehouseId,
        string noteNumber, DateTime noteDate, string? vehiclePlate = null, string? driverName = null, string? carrierName = null,
        DateTime? shippedDate = null, int? purchaseOrderId = null, bool autoApprove = false, int? linkGoodsReceiptId = null,
        bool autoLinkReceipt = false, string? trailerPlate = null, string? driverTcNo = null, int userId = 0,
        IReadOnlyList<string?>? extraTrailerPlates = null, OverReceiptAction overReceiptAction = OverReceiptAction.None,
        IReadOnlyList<int>? purchaseOrderIds = null, bool autoMatchOrder = true, int? supplierBranchId = null);
    /// <summary>Kaydetmeden muhasebe fişi önizlemesi (alış: stok/KDV borç, cari alacak; iade: 610/iade KDV borç, 120 alacak).</summary>
    Task<AccountingPreview> LookupAccountingPreviewAsync(List<ProductMatchResult> matchedLines, int? supplierId, bool isReturn, string? creditAccountCode);
    /// <summary>
    /// Result carries the new purchase invoice id.
    /// </summary>
    Task<CYRIVIA.Application.Common.Result<int>> ImportPurchaseInvoiceFromEDocumentAsync(string invoiceNumber, DateTime invoiceDate, int supplierId, int currencyId,
        string uuid, decimal totalAmount, decimal taxAmount, List<ProductMatchResult> matchedLines, string? cariAccountCode = null, int userId = 0);
    /// <summary>
    /// Imports a sales return. It can optionally carry despatch numbers, original invoice numbers
    /// and return receipt ids to link.
    /// </summary>
    Task<CYRIVIA.Application.Common.Result<int>> ImportSalesReturnFromEDocumentAsync(string invoiceNumber, DateTime invoiceDate, int customerId, int currencyId,
        string uuid, decimal totalAmount, decimal taxAmount, List<ProductMatchResult> matchedLines,
        List<string>? despatchNumbers = null, List<string>? originalInvoiceNumbers = null, List<int>? linkedReturnReceiptIds = null);
    /// <summary>İçeri alınmış e-faturayı (alış faturası ya da satış iadesi) geri alır.</summary>
    Task<CYRIVIA.Application.Common.Result> UndoImportAsync(string uuid);
}
