/*
 * Observable summary of one stop in a dispatch that holds customer and branch names, an order
 * reference, item counts and a dominant status, and derives titles, a percentage and tooltip texts
 * from them. Only RouteOrder and IsExpanded raise change notifications, while the other values are
 * fixed at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchItemGroup : ObservableObject
{
    public int StopKey { get; init; }
    public int CustomerId { get; init; }
    public string CustomerName { get; init; } = "";
    public string BranchName { get; init; } = "";

    // ★ Durum-bilinçli başlık
    public bool HasBranch => !string.IsNullOrWhiteSpace(BranchName);

    /// <summary>
    /// With a branch, the branch name becomes the title and the customer name moves to the
    /// subtitle; without one, the subtitle is empty.
    /// </summary>
    public string DisplayTitle => HasBranch ? BranchName : CustomerName;
    public string DisplaySubtitle => HasBranch ? CustomerName : "";
    public string DisplayTooltip => HasBranch
        ? $"{CustomerName} › {BranchName}"
        : CustomerName;

    [ObservableProperty] private int _routeOrder;

    // Sipariş referansı — modal'a geçirmek için
    public int SingleSalesOrderId { get; init; }
    public bool HasSingleOrder => SingleSalesOrderId > 0;
    public string OrderSummary { get; init; } = "";
    public string OrderTooltip { get; init; } = "";
    public int ItemCount { get; init; }
    public int PreparedCount { get; init; }
    /// <summary>
    /// Counts items, not quantities: 3 of 4 items prepared gives 75, and an ItemCount of zero gives
    /// 0 instead of dividing by zero.
    /// </summary>
    public double PreparationPercent =>
        ItemCount <= 0 ? 0d : (PreparedCount / (double)ItemCount) * 100d;

    public string ItemCountText => $"{ItemCount} kalem";                    // ★ sadece kalem
    public string PreparationSummary => $"{PreparedCount}/{ItemCount} kalem hazır";
    public string QuantitySummary { get; init; } = "";

    public DispatchItemStatus DominantStatus { get; init; }
    public string DominantStatusText { get; init; } = "";
    public bool HasMixedStatus { get; init; }
    public string ExpandTooltip => "Bu durağın ürün satırlarını aç/kapat";
    public string PreparationTooltip =>
        $"Bu duraktaki {ItemCount} kalemin {PreparedCount} tanesi hazırlandı (miktar değil, KALEM sayısı).";

    [ObservableProperty] private bool _isExpanded = true;
}
