/*
 * Holds one incoming document line during import, together with its product match. It carries the
 * supplier's code, name, quantity and prices as received, the matched product and how it was
 * matched, lot details, candidate products and the selectable units. Fields that raise change
 * notification are observable properties; the rest are plain properties that notify nothing when
 * set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
/// <summary>Gelen belge kalemi ile eşleşen ürünün satırı (içeri aktarma modalları).</summary>
public partial class ProductMatchLineVM : ObservableObject
{
    public int LineNumber { get; set; }
    public string SupplierProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? LineNote { get; set; }
    [ObservableProperty] private decimal _quantity;
    public string UnitCode { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    [ObservableProperty] private int? _matchedProductId;
    [ObservableProperty] private string? _matchedProductCode;
    [ObservableProperty] private string? _matchedProductName;
    [ObservableProperty] private int _baseUnitId;
    [ObservableProperty] private string _baseUnitName = "Adet";
    /// <summary>
    /// Starts as 'Eşleşmedi'; IsMatched is a separate flag here and is not derived from
    /// MatchedProductId.
    /// </summary>
    [ObservableProperty] private string _matchType = "Eşleşmedi";
    [ObservableProperty] private bool _isMatched;
    [ObservableProperty] private bool _rememberMatch;
    [ObservableProperty] private bool _isExcluded;
    [ObservableProperty] private string? _lotNumber;
    [ObservableProperty] private DateTime? _lotExpiryDate;
    [ObservableProperty] private DateTime? _lotManufacturingDate;
    public decimal KoliFactor { get; set; }
    public ObservableCollection<ProductSearchItem> Candidates { get; set; } = new();
    public bool HasCandidates { get; set; }
    /// <summary>
    /// Get-only, so bindings always see the same instance, which SetUnitOptions refills in place.
    /// </summary>
    public ObservableCollection<LineUnitOption> UnitOptions { get; } = new();
    [ObservableProperty] private LineUnitOption? _selectedUnitOption;

    /// <summary>Birim seçeneklerini yeniler; temel birim seçili gelir.</summary>
    public void SetUnitOptions(IEnumerable<LineUnitOption> options)
    {
        UnitOptions.Clear();
        foreach (var o in options) UnitOptions.Add(o);
        // Prefers the option flagged IsBase, else the first one; an empty list leaves
        // SelectedUnitOption null.
        SelectedUnitOption = UnitOptions.FirstOrDefault(o => o.IsBase) ?? UnitOptions.FirstOrDefault();
    }
}
