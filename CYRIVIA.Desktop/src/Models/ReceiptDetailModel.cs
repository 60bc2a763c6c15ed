using CYRIVIA.Domain.Entities.Purchasing;

namespace CYRIVIA.Desktop.Models;

/// <summary>A goods receipt with its lines, shown in the receipt list's detail modal.</summary>
public class ReceiptDetailModel
{
    public GoodsReceipt Receipt { get; init; } = null!;
    public List<GoodsReceiptDetail> Lines { get; init; } = new();
    public decimal TotalReceived => Lines.Sum(l => l.ReceivedQuantity);
    public decimal TotalAccepted => Lines.Sum(l => l.AcceptedQuantity);
}
