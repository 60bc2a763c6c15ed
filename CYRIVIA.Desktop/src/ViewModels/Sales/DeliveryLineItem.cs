/*
 * One editable line of the delivery note grid. Picking a product copies its code, name, base unit
 * and pack data into the line. The quantity can be edited as a unit count or as whole cases; both
 * read and write QuantityShipped, and the generated change notifications keep the two in step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// İrsaliye oluşturma ekranının kalem satırı. ProductId 0 olan satır boş giriş (hayalet) satırıdır.
/// </summary>
public partial class DeliveryLineItem : ObservableObject
{
    [ObservableProperty] private int _lineNumber;
    [ObservableProperty] private int? _salesOrderDetailId;
    [ObservableProperty] private string? _sourceOrderNumber;
    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private decimal _quantityOrdered;
    /// <summary>
    /// Raises change notices for both computed counts whenever the shipped quantity changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(AdetCount), nameof(KoliCount))]
    [ObservableProperty] private decimal _quantityShipped;
    [ObservableProperty] private int _unitId;
    [ObservableProperty] private string _unitCode = string.Empty;
    [ObservableProperty] private int? _inventoryLotId;
    [ObservableProperty] private string? _lotNumber;
    [ObservableProperty] private DateTime? _expiryDate;
    /// <summary>
    /// A pack size change alters only the case count.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(KoliCount))]
    [ObservableProperty] private int _packQuantity;
    [ObservableProperty] private int? _casesPerPallet;
    [ObservableProperty] private int? _packageDefinitionId;
    [ObservableProperty] private PackageDefinitionDto? _selectedPackageOption;
    [ObservableProperty] private ObservableCollection<PackageDefinitionDto> _packageOptions = new();
    [ObservableProperty] private ObservableCollection<LotAllocationDto> _lotAllocations = new();
    [ObservableProperty] private ObservableCollection<Product> _availableProducts = new();
    [ObservableProperty] private ObservableCollection<Unit> _availableUnits = new();

    /// <summary>Ürünü seçilmiş (kaydedilecek) satır.</summary>
    public bool IsRealLine => ProductId > 0;

    /// <summary>Toplam adet (sevk miktarı).</summary>
    public decimal AdetCount
    {
        get => QuantityShipped;
        set => QuantityShipped = value;
    }

    /// <summary>Tam koli sayısı: koli içi 1'den büyükse floor(miktar / koli içi), değilse 0.</summary>
    public decimal KoliCount
    {
        // Example: 25 units with 12 per case gives 2 cases; a pack size of 0 or 1 shows 0 cases.
        get => PackQuantity > 1 ? Math.Floor(QuantityShipped / PackQuantity) : 0m;
        // Setting cases multiplies by the pack size: 3 cases of 12 give 36 units. With a pack size
        // of 0 or 1, each case counts as one unit, and any leftover units are replaced.
        set => QuantityShipped = value * Math.Max(PackQuantity, 1);
    }

    /// <summary>Listeden seçilen ürünün kod, ad, birim ve koli içi bilgileri satıra yazılır.</summary>
    partial void OnProductIdChanged(int value)
    {
        // IsRealLine is computed from ProductId, so its change is raised by hand, even when the
        // product is not found.
        OnPropertyChanged(nameof(IsRealLine));
        var product = AvailableProducts.FirstOrDefault(p => p.Id == value);
        // An id not in AvailableProducts, such as 0 for the empty row, leaves the other fields
        // unchanged.
        if (product == null) return;
        ProductCode = product.ProductCode;
        ProductName = product.ProductName;
        UnitId = product.BaseUnitId;
        // Keeps the current unit code when the product's base unit is not loaded.
        UnitCode = product.BaseUnit?.UnitCode ?? UnitCode;
        PackQuantity = product.PackQuantity ?? 0;
        CasesPerPallet = product.CasesPerPallet;
    }

    partial void OnSelectedPackageOptionChanged(PackageDefinitionDto? value)
    {
        // Only options with a positive per-package count apply. The count is truncated to an
        // integer, so 12.5 becomes 12, and it overwrites the pack size copied from the product.
        if (value is { UnitsPerPackage: > 0 }) PackQuantity = (int)value.UnitsPerPackage;
    }
}
