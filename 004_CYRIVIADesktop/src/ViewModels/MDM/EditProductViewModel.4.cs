using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// ViewModel for editing an existing product
/// </summary>
public partial class EditProductViewModel : PageViewModel
{

    // ==================== PROPERTIES ====================

    /// <summary>
    /// Sales price (List Price).
    /// </summary>
    [ObservableProperty]

    private decimal? _listPrice;

    /// <summary>
    /// Purchase price (Standard Cost).
    /// </summary>
    [ObservableProperty]

    private decimal? _standardCost;

    /// <summary>
    /// Price list items of the product.
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<PriceListItem> _productPriceListItems;

    /// <summary>
    /// List of Taxes bound to the UI Tax ComboBox.
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<Tax> _taxes;

    /// <summary>
    /// The selected Tax bound to the UI Tax ComboBox.
    /// </summary>
    [ObservableProperty]

    private Tax? _selectedTax;

    /// <summary>
    /// List of Accounting group bound to the UI Accounting group ComboBox.
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<AccountingGroup> _accountingGroups;

    /// <summary>
    /// The selected accounting group bound to the UI Accounting group ComboBox.
    /// </summary>
    [ObservableProperty]

    private AccountingGroup? _selectedAccountingGroup;

    /// <summary>
    /// Net weight in kilograms (net weight of the product).
    /// </summary>
    [ObservableProperty]

    private decimal? _netWeight;

    /// <summary>
    /// Gross weight in kilograms (net weight + packaging weight).
    /// </summary>
    [ObservableProperty]

    private decimal? _grossWeight;

    /// <summary>
    /// Shelf life in days
    /// </summary>
    [ObservableProperty]

    private int? _shelfLifeDays;

    /// <summary>
    /// Shelf life description
    /// </summary>
    [ObservableProperty]

    private string? _shelfLifeDescription;

    /// <summary>
    /// Pack quantity (boxes per carton)
    /// </summary>
    [ObservableProperty]

    private int? _packQuantity;

    /// <summary>
    /// Inner pack quantity (bottles per box)
    /// </summary>
    [ObservableProperty]

    private int? _innerPackQuantity;

    /// <summary>
    /// Cases per pallet
    /// </summary>
    [ObservableProperty]

    private int? _casesPerPallet;

    /// <summary>
    /// Carton GTIN
    /// </summary>
    [ObservableProperty]

    private string? _caseGTIN;

    /// <summary>
    /// Incoming quality control choice: Full, Sampling or None.
    /// </summary>
    [ObservableProperty]

    private string _incomingQcSelection;

    /// <summary>
    /// Requires lot tracking
    /// </summary>
    [ObservableProperty]

    private bool _requiresLotTracking;

    /// <summary>
    /// Requires expiry date tracking
    /// </summary>
    [ObservableProperty]

    private bool _requiresExpiryDate;

    /// <summary>
    /// Requires temperature-controlled storage/transport
    /// </summary>
    [ObservableProperty]

    private bool _requiresTemperatureControl;

    /// <summary>
    /// Minimum storage temperature in Celsius (null if not temperature controlled)
    /// </summary>
    [ObservableProperty]

    private decimal? _minTemperature;

    /// <summary>
    /// Maximum storage temperature in Celsius (null if not temperature controlled)
    /// </summary>
    [ObservableProperty]

    private decimal? _maxTemperature;

    /// <summary>
    /// Contains gluten (for food products)
    /// </summary>
    [ObservableProperty]

    private bool _containsGluten;

    /// <summary>
    /// Halal certification status
    /// </summary>
    [ObservableProperty]

    private bool _isHalalCertified;

    /// <summary>
    /// Organic certification status
    /// </summary>
    [ObservableProperty]

    private bool _isOrganicCertified;

    /// <summary>
    /// Discount exempt
    /// </summary>
    [ObservableProperty]

    private bool _isDiscountExempt;

    /// <summary>
    /// Certification number (Halal, Organic, ISO, etc.)
    /// </summary>
    [ObservableProperty]

    private string? _certificationNumber;

    /// <summary>
    /// Halal certificate number issued by authorized body
    /// </summary>
    [ObservableProperty]

    private string? _halalCertificateNumber;

    /// <summary>
    /// Production license number
    /// </summary>
    [ObservableProperty]

    private string? _productionLicenseNumber;

    /// <summary>
    /// Target export markets (for commercial/sales team - meta information)
    /// </summary>
    [ObservableProperty]

    private string? _targetMarkets;

    /// <summary>
    /// Sales channel availability
    /// </summary>
    [ObservableProperty]

    private string? _salesChannels;

    /// <summary>
    /// Package types units drop down
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<Unit> _packageTypeUnits;

    /// <summary>
    /// Package definitions grid; each row represents one ProductUnit.
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<PackageDefinitionRow> _packageDefinitions;

    /// <summary>
    /// Currently selected package definition row in the grid
    /// </summary>
    [ObservableProperty]

    private PackageDefinitionRow? _selectedPackageDefinition;

    /// <summary>
    /// Suppliers of the product
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<BusinessPartner> _suppliers;

    /// <summary>
    /// Master product mapped to this product.
    /// </summary>
    [ObservableProperty]

    private int? _masterProductId;
}
