using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Dispatch sekmesindeki açık taslak ÖİF'lerin hafif projeksiyonu:
/// sayım + müşteri + toplam miktar.
/// </summary>
public class DispatchDraftNoteDto
{
    public int Id { get; set; }
    public string DeliveryNoteNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string BranchName { get; set; } = "";
    /// <summary>
    /// StatusText is not derived from Status here. Whoever fills the row sets both.
    /// </summary>
    public DeliveryNoteStatus Status { get; set; }
    public string StatusText { get; set; } = "";
    public int LineCount { get; set; }
    public decimal TotalQuantity { get; set; }
}
