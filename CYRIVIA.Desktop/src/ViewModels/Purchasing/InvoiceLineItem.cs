/*
 * Holds one editable purchase invoice line and keeps its totals current. Changing the quantity,
 * unit price or discount percent recomputes DiscountAmount, LineTotal and TaxAmount through
 * RecalculateTotal. Choosing a package option sets the units per case and recounts whole cases.
 * TaxRate has no change hook, so after it changes RecalculateTotal must be called for the totals
 * to follow.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// A line of a new purchase invoice. RecalculateTotal sets DiscountAmount, LineTotal (net of
/// discount) and TaxAmount from quantity, unit price, discount % and VAT rate.
/// </summary>
public partial class InvoiceLineItem : ObservableObject
{
    [ObservableProperty] private int _lineNumber;
    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private int _unitId;
    [ObservableProperty] private string _unitCode = string.Empty;
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private decimal _discountPercent;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty] private int? _taxId;
    [ObservableProperty] private decimal _taxRate;
    [ObservableProperty] private decimal _taxAmount;
    [ObservableProperty] private decimal _lineTotal;
    [ObservableProperty] private int? _orderDetailId;
    [ObservableProperty] private int? _receiptDetailId;
    [ObservableProperty] private decimal _koliCount;
    [ObservableProperty] private int? _unitsPerCase;
    [ObservableProperty] private PackageDefinitionDto? _selectedPackageOption;
    [ObservableProperty] private ObservableCollection<PackageDefinitionDto> _packageOptions = new();

    /// <summary>
    /// Only these three inputs trigger recalculation; a quantity change does not recount KoliCount.
    /// </summary>
    partial void OnQuantityChanged(decimal value) => RecalculateTotal();
    partial void OnUnitPriceChanged(decimal value) => RecalculateTotal();
    partial void OnDiscountPercentChanged(decimal value) => RecalculateTotal();

    partial void OnSelectedPackageOptionChanged(PackageDefinitionDto? value)
    {
        // UnitsPerPackage is cast to int, dropping any fraction. A null option keeps the previous
        // UnitsPerCase, but the recount still runs. The recount keeps whole cases only: for
        // example, quantity 130 at 24 per case gives 5, and a missing or zero count gives 0.
        if (value != null) UnitsPerCase = (int)value.UnitsPerPackage;
        DerivePackBreakdownFromQuantity();
    }

    public void RecalculateTotal()
    {
        // The amounts come from AlisFaturaMatematigi.Satir and are copied unchanged into the three
        // properties.
        var m = AlisFaturaMatematigi.Satir(Quantity, UnitPrice, DiscountPercent, TaxRate);
        DiscountAmount = m.Iskonto;
        LineTotal = m.Net;
        TaxAmount = m.Kdv;
    }

    /// <summary>Cases in the quantity (whole cases only) for the line's units per case.</summary>
    public void DerivePackBreakdownFromQuantity() =>
        KoliCount = UnitsPerCase is > 0 ? Math.Floor(Quantity / UnitsPerCase.Value) : 0;
}
