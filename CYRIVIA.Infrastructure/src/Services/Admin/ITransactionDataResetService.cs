using CYRIVIA.Application.Common;

namespace CYRIVIA.Infrastructure.Services.Admin;

/// <summary>
/// Hareket verisi sıfırlama: sipariş, irsaliye, fatura, tahsilat, stok ve muhasebe hareketlerini siler,
/// cari/kasa/banka/hesap bakiyelerini 0'lar; tanımlar (ürün, cari, kullanıcı, depo, hesap planı…) kalır.
/// </summary>
public interface ITransactionDataResetService
{
    Task<ResetPreview> GetPreviewAsync(CancellationToken ct = default);
    Task<Result<ResetResult>> ResetAsync(bool reseedIdentity, CancellationToken ct = default);
}

public class ResetPreviewRow
{
    public string Table { get; set; } = "";
    public long Rows { get; set; }
}

public class ResetPreview
{
    public string DatabaseName { get; set; } = "";
    public List<ResetPreviewRow> Tables { get; set; } = new();
    public long TotalRows => Tables.Sum(t => t.Rows);
}

public class ResetResult
{
    public int ClearedTables { get; set; }
    public long DeletedRows { get; set; }
    public int BalanceResets { get; set; }
    public bool Reseeded { get; set; }
}
