namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gartevia giden kutusundaki belgelerin (kendi gönderdiğimiz e-İrsaliye / e-Fatura) yerel
/// kayıtlarla eşlenmesi ve eksiklerin sisteme aktarımı.
/// </summary>
public interface IOutboxDocumentImportService
{
    Task<OutboxImportResult> ImportOutboxDespatchAsync(EDespatchSummary summary, int userId, CancellationToken ct = default);
    Task<SelfTransferPreviewResult> PreviewSelfTransferAsync(EDespatchSummary summary, CancellationToken ct = default);
    Task<OutboxImportResult> ImportHistoricalSelfTransferAsync(EDespatchSummary summary, int fromWarehouseId, int toWarehouseId,
        List<ProductMatchResult> lines, int userId, CancellationToken ct = default);
}
