using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Tek şube×ürün hücresi. OrderQty = koli modunda koli sayısı, adet modunda direkt sipariş;
/// PaletQty = tam palet sayısı. Toplam:
///   toplam_koli = Order + Palet×CasesPerPallet ; toplam_adet = toplam_koli×PackQuantity (koli modu)
///   veya Order (adet modu).
/// </summary>
public partial class BranchOrderCell : ObservableObject
{
    public int BranchId { get; init; }
    public int ProductId { get; init; }
    public int ColumnIndex { get; init; }
    public int RowIndex { get; init; }
    /// <summary>Koli modunda koli→adet çarpanı.</summary>
    public int PackQuantity { get; init; } = 1;
    public bool IsCaseMode { get; init; }
    /// <summary>Palette kaç koli var; >0 ise palet toplama aktiftir.</summary>
    public int? CasesPerPallet { get; init; }
    public bool HasPallet => IsCaseMode && CasesPerPallet is > 0;

    [ObservableProperty] private decimal? _orderQty;
    [ObservableProperty] private decimal? _paletQty;

    [ObservableProperty] private bool _isActiveColumn = true;

    /// <summary>
    /// Null quantities count as zero, and so does a missing pallet size. For example, 3 cases plus
    /// 2 pallets of 40 gives 83 cases.
    /// </summary>
    public decimal TotalCases => (OrderQty ?? 0) + (PaletQty ?? 0) * (CasesPerPallet ?? 0);
    /// <summary>
    /// In case mode, 83 cases with PackQuantity 12 gives 996 units. In unit mode pallets are
    /// ignored and OrderQty is taken as units.
    /// </summary>
    public decimal TotalUnits => IsCaseMode ? TotalCases * PackQuantity : (OrderQty ?? 0);
    /// <summary>
    /// Negative entries are never counted as a quantity, so the summary and info marker stay hidden
    /// for them.
    /// </summary>
    public bool HasQty => IsCaseMode ? TotalCases > 0 : (OrderQty ?? 0) > 0;
    public string SummaryText => HasQty
        ? (!IsCaseMode
            ? $"= {TotalUnits:0} ad."
            : $"= {TotalCases:0.#} koli · {TotalUnits:0} ad.")
        : "";

    [ObservableProperty] private bool _hasHistory;

    /// <summary>"📝" göstergesi için: hücrede ya geçmiş (HasHistory) ya da girilmiş miktar var.</summary>
    public bool HasInfo => HasHistory || HasQty;

    [ObservableProperty]
    private string _tipOrder = "";

    [ObservableProperty]
    private string _tipReturns = "";
    [ObservableProperty]
    private string _tipSales = "";

    /// <summary>Miktar/Palet değiştiğinde toplam sütunu + genel toplamı tetikler (sayfa bağlar).</summary>
    public Action? QtyChanged { get; set; }

    /// <summary>
    /// The page callback runs before this cell's own notifications, so column totals update first.
    /// </summary>
    partial void OnOrderQtyChanged(decimal? value) { QtyChanged?.Invoke(); NotifyTotals(); }
    partial void OnPaletQtyChanged(decimal? value) { QtyChanged?.Invoke(); NotifyTotals(); }
    /// <summary>
    /// Only HasInfo depends on history; the totals do not change.
    /// </summary>
    partial void OnHasHistoryChanged(bool value) => OnPropertyChanged(nameof(HasInfo));

    /// <summary>
    /// Every property computed from OrderQty or PaletQty must be listed here, or bound views will
    /// show stale values.
    /// </summary>
    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(TotalCases));
        OnPropertyChanged(nameof(TotalUnits));
        OnPropertyChanged(nameof(HasQty));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(HasInfo));
    }
}

/// <summary>Toplam satırı hücresi — ürün başına gösterge toplamı.</summary>
public partial class BranchOrderColumnSummary : ObservableObject
{
    public int ColumnIndex { get; init; }
    [ObservableProperty] private decimal _total;
    /// <summary>
    /// A zero total shows as blank, and fractions are rounded to one decimal place for display.
    /// </summary>
    public string Text => Total == 0 ? "" : Total.ToString("0.#");
    partial void OnTotalChanged(decimal value) => OnPropertyChanged(nameof(Text));
}
