using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>
/// Tahsilat/tediye makbuzu: çok satırlı makbuz oluşturma ve güncelleme (onayla cari, kasa/banka ve
/// muhasebe kayıtları), açık fatura özeti, hesap bakiyeleri ve valörü bekleyen POS tahsilatları.
/// </summary>
public interface IPaymentReceiptService
{
    Task<Result<int>> CreateMultiLineReceiptAsync(MultiLineReceiptRequest req, int userId, CancellationToken ct = default);
    Task<Result> UpdateMultiLineReceiptAsync(int id, MultiLineReceiptRequest req, int userId, CancellationToken ct = default);
    Task<Result> ConfirmReceiptAsync(int receiptId, int userId, CancellationToken ct = default);
    Task<Result> CancelReceiptAsync(int receiptId, int userId, CancellationToken ct = default);
    Task<Result<CustomerOpenSummary>> GetCustomerOpenSummaryAsync(int customerId, CancellationToken ct = default);
    Task<Result<Dictionary<string, decimal>>> GetGlBalancesAsync(IEnumerable<string> codes, CancellationToken ct = default);
    Task<Result<List<PendingPosReceiptDto>>> GetPendingPosReceiptsAsync(CancellationToken ct = default);
}
