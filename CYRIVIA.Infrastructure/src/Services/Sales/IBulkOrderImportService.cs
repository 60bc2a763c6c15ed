/*
 * Declares the contract for a bulk order import. ParseAsync produces a BulkOrderImportPreview, and
 * later members take that preview as an argument until CommitAsync saves it and reports through an
 * optional progress sink. The remaining members look up branches and pallet candidates, or record
 * product, branch and pallet choices for a customer.
 */
namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Zincir mağaza Excel siparişinin toplu içe aktarımı: dosyayı okuyup önizleme kurar, ürün ve
/// şube eşleşmelerini öğrenir, fiyat/iskontoyu çözer ve şube başına sipariş olarak kaydeder.
/// </summary>
public interface IBulkOrderImportService
{
    /// <summary>
    /// templateId comes after the cancellation token and defaults to null, so a caller that passes
    /// a template must name it or also pass a token.
    /// </summary>
    Task<BulkOrderImportPreview> ParseAsync(int customerId, string filePath, CancellationToken ct = default, int? templateId = null);
    Task<List<BulkImportBranchInfo>> GetCustomerBranchesAsync(int customerId, CancellationToken ct = default);
    Task<List<BulkImportPalletProductInfo>> GetPalletProductCandidatesAsync(CancellationToken ct = default);
    Task ApplyPalletProductAsync(BulkOrderImportPreview preview, int productId, CancellationToken ct = default);
    Task<BulkImportProductColumn> ResolveProductColumnAsync(int customerId, BulkImportProductColumn column, int productId, decimal totalQuantity, CancellationToken ct = default);
    Task LearnBranchMatchAsync(int customerId, string externalBranchCode, string externalBranchName, int branchPartnerId, CancellationToken ct = default);
    Task SavePalletConversionAsync(int productId, int casesPerPallet, CancellationToken ct = default);
    Task<List<BulkImportMissingAssignment>> GetMissingProductAssignmentsAsync(int customerId, List<int> productIds, CancellationToken ct = default);
    Task<int> AssignProductsAsync(List<int> partnerIds, List<int> productIds, CancellationToken ct = default);
    /// <summary>
    /// This is the only synchronous member and it returns nothing, so whatever totals it computes
    /// can only land on the preview that is passed in.
    /// </summary>
    void RecalculateTotals(BulkOrderImportPreview preview);
    /// <summary>
    /// progress has no default, so callers that do not follow progress must pass null explicitly.
    /// </summary>
    Task<BulkOrderCommitResult> CommitAsync(BulkOrderImportPreview preview, BulkOrderCommitOptions options, IProgress<BulkOrderCommitProgress>? progress, CancellationToken ct = default);
}
