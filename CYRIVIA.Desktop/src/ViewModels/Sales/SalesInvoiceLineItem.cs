/*
 * Holds one editable sales invoice line and keeps three views of its quantity in step: Quantity,
 * its split into KoliCount and AdetCount by PackQuantity, and BaseUnitQuantity through
 * UnitFactorToBase. A change to Quantity re-splits it and reprices the line, while a change to
 * either part rebuilds Quantity. The _setting flag stops these handlers from feeding back into
 * each other. Recalculate derives the discount, net and tax amounts and runs whenever quantity,
 * price, discount percent or tax rate changes. Choosing a product copies its details from lookup
 * lists the owner must fill first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>Satış faturası satırının neden yeniden fiyatlandığı.</summary>
public enum InvoiceLineRepriceMode
{
    ProductSelected,
    ProductChanged,
    QuantityChanged,
    CustomerChanged
}

/// <summary>
/// Yeni satış faturasının kalem satırı. ProductId 0 olan satır boş giriş satırıdır. Miktar koli ve
/// adet olarak da girilir (Miktar = Koli × Koli İçi + Adet); tutarlar Recalculate ile hesaplanır.
/// </summary>
public partial class InvoiceLineItem : ObservableObject
{
    /// <summary>
    /// True while this class writes quantity values itself. The change hooks check it so they do
    /// not trigger another split or rebuild.
    /// </summary>
    private bool _setting;

    [ObservableProperty] private int _lineNumber;
    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private int _unitId;
    [ObservableProperty] private string _unitCode = string.Empty;
    /// <summary>Satır biriminin ürünün temel birimine çarpanı (temel birimde 1).</summary>
    [ObservableProperty] private decimal _unitFactorToBase = 1m;
    [ObservableProperty] private decimal _quantity;
    /// <summary>
    /// A value of 0 or 1 means no cases: SplitQuantity then puts the whole quantity in AdetCount.
    /// </summary>
    [ObservableProperty] private int _packQuantity;
    [ObservableProperty] private int _koliCount;
    /// <summary>
    /// Decimal, so any fractional part of the quantity lands here.
    /// </summary>
    [ObservableProperty] private decimal _adetCount;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private decimal _discountPercent;
    [ObservableProperty] private int _taxId;
    [ObservableProperty] private decimal _taxRate;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty] private decimal _netAmount;
    [ObservableProperty] private decimal _taxAmount;
    [ObservableProperty] private int? _salesOrderDetailId;
    [ObservableProperty] private int? _deliveryNoteDetailId;
    [ObservableProperty] private int? _inventoryLotId;
    [ObservableProperty] private string? _lotNumber;
    [ObservableProperty] private DateTime? _expiryDate;
    [ObservableProperty] private string? _notes;
    /// <summary>Kaynak belgeden (irsaliye/sipariş) gelen satır; fiyatı ve miktarı korunur.</summary>
    [ObservableProperty] private bool _isFromSource;
    [ObservableProperty] private int? _packageDefinitionId;
    [ObservableProperty] private PackageDefinitionDto? _selectedPackageOption;
    [ObservableProperty] private ObservableCollection<PackageDefinitionDto> _packageOptions = new();
    [ObservableProperty] private ObservableCollection<LotAllocationDto> _lotAllocations = new();
    /// <summary>
    /// OnProductIdChanged searches this list. If it is empty when ProductId is set, no product
    /// fields are copied.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Product> _availableProducts = new();
    /// <summary>
    /// Empty until InitializeFilteredProducts copies AvailableProducts into it.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Product> _filteredProducts = new();
    [ObservableProperty] private ObservableCollection<Unit> _availableUnits = new();
    [ObservableProperty] private ObservableCollection<Tax> _availableTaxes = new();

    /// <summary>
    /// Raised when InventoryLotId changes or when LotAllocations is replaced. Adding items to the
    /// same collection does not raise it.
    /// </summary>
    public bool HasLotSelected => InventoryLotId.HasValue || LotAllocations.Count > 0;

    /// <summary>Miktarın temel birimdeki karşılığı.</summary>
    public decimal BaseUnitQuantity => Quantity * UnitFactorToBase;

    public decimal LineTotal => NetAmount + TaxAmount;

    /// <summary>Ürün seçim listesi tüm ürünlerle başlar.</summary>
    public void InitializeFilteredProducts() => FilteredProducts = new ObservableCollection<Product>(AvailableProducts);

    /// <summary>Miktarı koli içine göre koli + adet olarak dağıtır (ör. 27 adet, koli içi 12 → 2 koli 3 adet).</summary>
    public void SetQuantityWithKoliAdet(decimal quantity, int packQuantity)
    {
        // The flag keeps the two assignments from splitting with half-set values. The split then
        // runs once. OnQuantityChanged still reprices during the assignment.
        _setting = true;
        try { PackQuantity = packQuantity; Quantity = quantity; }
        finally { _setting = false; }
        SplitQuantity();
    }

    /// <summary>İskonto, net tutar (iskonto düşülmüş) ve KDV tutarı.</summary>
    public void Recalculate()
    {
        // Example: 27 × 10.00 = 270.00, a 10% discount is 27.00, net is 243.00, and 20% tax is
        // 48.60, giving a line total of 291.60. Net is the rounded gross minus the rounded
        // discount.
        var gross = Quantity * UnitPrice;
        DiscountAmount = Math.Round(gross * DiscountPercent / 100m, 2);
        NetAmount = Math.Round(gross, 2) - DiscountAmount;
        TaxAmount = Math.Round(NetAmount * TaxRate / 100m, 2);
        // LineTotal is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(LineTotal));
    }

    /// <summary>Vergi istisnasında satır KDV'siz olur.</summary>
    public void ApplyExemption()
    {
        // Setting the rate to zero reprices the line through OnTaxRateChanged.
        TaxId = 0;
        TaxRate = 0m;
    }

    /// <summary>İstisna kalkınca KDV'siz satır varsayılan vergiye döner.</summary>
    public void RemoveExemption(int taxId, decimal taxRate)
    {
        // Only a zero-rate line gets the default tax back. A line with any other rate keeps it.
        if (TaxRate != 0m) return;
        TaxId = taxId;
        TaxRate = taxRate;
    }

    partial void OnProductIdChanged(int value)
    {
        // An unknown Id, including 0 on the empty entry line, leaves every field as it was.
        var product = AvailableProducts.FirstOrDefault(p => p.Id == value);
        if (product == null) return;
        ProductCode = product.ProductCode;
        ProductName = product.ProductName;
        UnitId = product.BaseUnitId;
        // Keeps the current UnitCode when the base unit is not in AvailableUnits.
        UnitCode = AvailableUnits.FirstOrDefault(u => u.Id == product.BaseUnitId)?.UnitCode ?? UnitCode;
        // The line switches to the base unit, so the factor is 1.
        UnitFactorToBase = 1m;
        // The product's tax is applied only while the line has a non-zero rate, so a line made
        // tax-free by ApplyExemption stays at zero.
        if (product.TaxId is int taxId && AvailableTaxes.FirstOrDefault(t => t.Id == taxId) is { } tax && TaxRate != 0m)
        {
            TaxId = tax.Id;
            TaxRate = tax.Rate;
        }
        // An existing pack size is kept. It is filled from the product only when it is zero or
        // less, and becomes 0 if the product has none.
        if (PackQuantity <= 0) PackQuantity = product.PackQuantity ?? 0;
    }

    /// <summary>
    /// Editing either part rebuilds Quantity, unless a split is in progress.
    /// </summary>
    partial void OnKoliCountChanged(int value) => QuantityFromKoliAdet();
    partial void OnAdetCountChanged(decimal value) => QuantityFromKoliAdet();
    /// <summary>
    /// A new pack size re-splits the same Quantity. For example, 27 with a pack of 12 is 2 and 3;
    /// with a pack of 10 it is 2 and 7.
    /// </summary>
    partial void OnPackQuantityChanged(int value) { if (!_setting) SplitQuantity(); }
    partial void OnSelectedPackageOptionChanged(PackageDefinitionDto? value)
    {
        // The units per package are cut to a whole number. A missing option or a non-positive
        // value leaves PackQuantity unchanged.
        if (value is { UnitsPerPackage: > 0 }) PackQuantity = (int)value.UnitsPerPackage;
    }

    partial void OnQuantityChanged(decimal value)
    {
        // The split is skipped when Quantity came from the parts, so the typed case and unit
        // values stay. The line is still repriced.
        if (!_setting) SplitQuantity();
        OnPropertyChanged(nameof(BaseUnitQuantity));
        Recalculate();
    }
    partial void OnUnitFactorToBaseChanged(decimal value) => OnPropertyChanged(nameof(BaseUnitQuantity));
    partial void OnUnitPriceChanged(decimal value) => Recalculate();
    partial void OnDiscountPercentChanged(decimal value) => Recalculate();
    partial void OnTaxRateChanged(decimal value) => Recalculate();
    partial void OnInventoryLotIdChanged(int? value) => OnPropertyChanged(nameof(HasLotSelected));
    partial void OnLotAllocationsChanged(ObservableCollection<LotAllocationDto> value) => OnPropertyChanged(nameof(HasLotSelected));

    private void QuantityFromKoliAdet()
    {
        if (_setting) return;
        _setting = true;
        // Example: 2 cases with a pack of 12 plus 3 units gives 27. With a pack of 0 or 1, each
        // case counts as one unit.
        try { Quantity = KoliCount * Math.Max(PackQuantity, 1) + AdetCount; }
        finally { _setting = false; }
    }

    private void SplitQuantity()
    {
        _setting = true;
        try
        {
            // Example: 27 with a pack of 12 gives floor(2.25) = 2 cases and 27 − 24 = 3 units.
            // With a pack of 1 or less, it gives 0 cases and the whole quantity as units.
            KoliCount = PackQuantity > 1 ? (int)Math.Floor(Quantity / PackQuantity) : 0;
            // Setting the parts fires their hooks, but the flag makes QuantityFromKoliAdet return
            // at once.
            AdetCount = Quantity - KoliCount * Math.Max(PackQuantity, 1);
        }
        finally { _setting = false; }
    }
}
