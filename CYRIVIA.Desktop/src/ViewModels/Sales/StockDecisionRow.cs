using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Stok kararları modal'ının her satırı — DispatchDetailItemDto'dan ayrı tip,
/// sadece modal'ın ihtiyacı olan alanlar + düzenlenebilir taslak miktar.
/// </summary>
public partial class StockDecisionRow : ObservableObject
{
    public int DispatchItemId { get; init; }
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string OrderNumber { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string BranchName { get; init; } = "";
    public string UnitCode { get; init; } = "";
    public string DeliveryNoteNumber { get; init; } = "";

    public decimal OrderedQuantity { get; init; }
    public decimal PreparedQuantity { get; init; }
    /// <summary>
    /// Clamped at zero, so over-preparing gives no negative shortfall. Ordered 10 and prepared 7
    /// gives 3. Ordered 10 and prepared 12 gives 0.
    /// </summary>
    public decimal MissingQuantity =>
        Math.Max(0, OrderedQuantity - PreparedQuantity);

    public bool HasMissing => MissingQuantity > 0;

    /// <summary>Kullanıcının girdiği taslak miktar.</summary>
    [ObservableProperty]
    private decimal? _draftQuantity;

    public int? DeliveryNoteId { get; init; }
    public int? DeliveryNoteDetailId { get; init; }
    /// <summary>
    /// Gates IsChanged, so a non-editable row never counts as changed. A draft going from null to a
    /// value counts as a change.
    /// </summary>
    public bool IsEditable { get; init; }

    /// <summary>Düzenlenebilir satırda taslak miktar açılıştakinden farklı mı.</summary>
    public bool IsChanged =>
        IsEditable && DraftQuantity != OriginalDraftQuantity;

    /// <summary>Açılış anında taslak miktarı snapshot — diff için.</summary>
    public decimal? OriginalDraftQuantity { get; init; }
}
