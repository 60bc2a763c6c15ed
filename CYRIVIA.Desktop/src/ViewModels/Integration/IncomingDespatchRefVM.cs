using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class IncomingDespatchRefVM : ObservableObject
{
    public string Number { get; set; } = "";
    public DateTime? IssueDate { get; set; }
    /// <summary>
    /// A missing date shows blank rather than a default date.
    /// </summary>
    public string DateText => IssueDate.HasValue ? IssueDate.Value.ToString("dd.MM.yyyy") : "";
    [ObservableProperty] private int _localGoodsReceiptId;
    /// <summary>İrsaliye Gartevia'ta ayrı bir UBL olarak bulundu.</summary>
    public bool FoundInGartevia { get; set; }
    public string? InboxUuid { get; set; }
    /// <summary>Yerel GoodsReceipt kaydı var.</summary>
    public bool IsLocal => LocalGoodsReceiptId > 0;
    /// <summary>Yerel kaydı olan ya da Gartevia'ta bulunan irsaliye seçilebilir.</summary>
    public bool CanSelect => LocalGoodsReceiptId > 0 || FoundInGartevia;
    /// <summary>"U" = Gartevia-only rozeti; yalnız yerel kaydı olmayanlarda gösterilir.</summary>
    public bool ShowGarteviaBadge => LocalGoodsReceiptId == 0 && FoundInGartevia;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// The three derived properties read LocalGoodsReceiptId, so each must be re-announced here, or
    /// bound views keep stale values. FoundInGartevia raises no notification of its own.
    /// </summary>
    partial void OnLocalGoodsReceiptIdChanged(int value)
    {
        OnPropertyChanged(nameof(IsLocal));
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(ShowGarteviaBadge));
    }
}
