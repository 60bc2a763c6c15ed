using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>
/// Gider fişi: taslak oluşturma/güncelleme, onay (kasa/banka/cari hareketi ve muhasebe fişi) ve iptal.
/// </summary>
public interface IExpenseVoucherService
{
    Task<Result<int>> CreateExpenseVoucherAsync(CreateExpenseVoucherDto dto, int userId, CancellationToken ct = default);
    Task<Result> UpdateExpenseVoucherAsync(int id, CreateExpenseVoucherDto dto, int userId, CancellationToken ct = default);
    Task<Result> ConfirmExpenseVoucherAsync(int id, int userId, CancellationToken ct = default);
    Task<Result> CancelExpenseVoucherAsync(int id, int userId, CancellationToken ct = default);
}
