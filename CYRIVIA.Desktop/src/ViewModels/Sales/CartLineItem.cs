/*
 * A bindable cart row holding product, unit, price, discount, tax, weight, handling and
 * case-packing values, each field becoming a change-notifying property through the toolkit's
 * source generator. The computed CaseInfo text is built from UnitsPerCase, CaseQuantity and
 * Quantity and is refreshed only when NotifyAllChanged is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sepet kalemi - Her bir satır için
/// </summary>
public partial class CartLineItem : ObservableObject
{
    [ObservableProperty]
    private int _lineNumber;

    [ObservableProperty]
    private Product? _product;

    [ObservableProperty]
    private int _productId;

    [ObservableProperty]
    private string _productCode = string.Empty;

    [ObservableProperty]
    private string _productName = string.Empty;

    [ObservableProperty]
    private Unit? _unit;

    [ObservableProperty]
    private int _unitId;

    [ObservableProperty]
    private string _unitCode = string.Empty;

    [ObservableProperty]
    private decimal _quantity;

    [ObservableProperty]
    private decimal _unitPrice;

    [ObservableProperty]
    private decimal _discountPercentage;

    [ObservableProperty]
    private decimal _discountAmount;

    [ObservableProperty]
    private string _discountBreakdown = string.Empty;

    [ObservableProperty]
    private decimal _taxRate;

    [ObservableProperty]
    private decimal _taxAmount;

    [ObservableProperty]
    private decimal _lineTotal;

    [ObservableProperty]
    private decimal _lineTotalWithTax;

    [ObservableProperty]
    private string? _gtin;

    [ObservableProperty]
    private string? _categoryName;

    [ObservableProperty]
    private string? _brandName;

    [ObservableProperty]
    private string? _imageUrl;

    // Weight Management Properties
    [ObservableProperty]
    private decimal? _netWeight;

    [ObservableProperty]
    private decimal? _grossWeight;

    [ObservableProperty]
    private bool _requiresLotTracking;

    [ObservableProperty]
    private bool _requiresExpiryDate;

    [ObservableProperty]
    private int? _shelfLifeDays;

    [ObservableProperty]
    private bool _requiresTemperatureControl;

    [ObservableProperty]
    private decimal? _minTemperature;

    [ObservableProperty]
    private decimal? _maxTemperature;

    // Case/Pallet Properties (for "X Koli + Y Adet" display)
    [ObservableProperty]
    private decimal? _caseQuantity;

    /// <summary>
    /// Zero, negative or null makes CaseInfo empty.
    /// </summary>
    [ObservableProperty]
    private int? _unitsPerCase;

    // Package Definition ID
    [ObservableProperty]
    private int? _packageDefinitionId;

    /// <summary>
    /// Formatted case/unit display: "2 Koli x 12 + 5 Adet"
    /// Returns empty if not applicable (no case config or quantity less than 1 case)
    /// </summary>
    public string CaseInfo
    {
        get
        {
            // Guards the multiplication below, so an unconfigured case size yields no case text at
            // all.
            if (UnitsPerCase == null || UnitsPerCase <= 0)
                return string.Empty;

            // The cast truncates toward zero, so 2.7 cases counts as 2.
            var cases = (int)(CaseQuantity ?? 0);
            var totalAsUnits = cases * UnitsPerCase.Value;
            // Worked example: Quantity 29, CaseQuantity 2, UnitsPerCase 12 gives 29 - 24 = 5 loose
            // units; a fractional quantity is truncated by the cast.
            var remainder = (int)(Quantity - totalAsUnits);

            // A zero or negative remainder (quantity not above the cased amount) falls through to
            // the case-only text.
            if (cases > 0 && remainder > 0)
                return $"{cases} Koli x {UnitsPerCase.Value} + {remainder} Adet";

            if (cases > 0)
                return $"{cases} Koli x {UnitsPerCase.Value}";

            // Reached when there are no whole cases, whatever the loose quantity.
            return string.Empty;
        }
    }

    /// <summary>
    /// Tum computed property'leri bildir (XAML binding icin)
    /// </summary>
    public void NotifyAllChanged()
    {
        // CaseInfo has no backing field, so the generated notifications for its inputs never
        // announce it; bindings update only through this call.
        OnPropertyChanged(nameof(CaseInfo));
    }
}
