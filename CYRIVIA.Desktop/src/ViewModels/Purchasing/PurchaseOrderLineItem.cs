using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// A line of a new purchase order. ProductId 0 marks the empty entry row at the end of the grid;
/// LineTotal is quantity times unit price, TaxAmount the VAT on it.
/// </summary>
public partial class PurchaseOrderLineItem : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal), nameof(TaxAmount))]
    private decimal _quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal), nameof(TaxAmount))]
    private decimal _unitPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TaxAmount))]
    private decimal _taxRate = 20m;

    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private int _unitId;

    public decimal LineTotal => Math.Round(Quantity * UnitPrice, 2);
    public decimal TaxAmount => Math.Round(LineTotal * TaxRate / 100m, 2);
}
