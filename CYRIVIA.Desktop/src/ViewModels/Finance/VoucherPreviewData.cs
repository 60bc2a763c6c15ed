using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>Bir belgeye bağlı muhasebe fişinin önizlemesi: başlık ve borç/alacak satırları.</summary>
public sealed class VoucherPreviewData
{
    public int VoucherId { get; init; }
    public string VoucherNumber { get; init; } = "";
    public DateTime VoucherDate { get; init; }
    public string? Description { get; init; }
    public string? SourceModule { get; init; }
    public List<AccountingPreviewVoucherRow> Rows { get; init; } = new();
    public decimal TotalDebit => Rows.Sum(r => r.Debit);
    public decimal TotalCredit => Rows.Sum(r => r.Credit);
}

/// <summary>Çekin bağlı olduğu makbuz: kimlik, numara, durum ve makbuzdaki tüm kıymetlerin portföyde olup olmadığı.</summary>
public readonly record struct MakbuzBagi(int MakbuzId, string MakbuzNo,
    CYRIVIA.Domain.Entities.Finance.PaymentReceiptStatus Durum, bool TumKiymetlerPortfoyde);
