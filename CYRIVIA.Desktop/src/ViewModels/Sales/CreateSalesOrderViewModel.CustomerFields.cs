using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Satış Siparişi Oluşturma ViewModel'i
/// </summary>
public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Starts as an empty collection rather than null, so the list binding has a source before
    /// customers load.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = new();

    /// <summary>
    /// Null until a customer is picked; the discount, credit and stats fields describe this
    /// customer.
    /// </summary>
    [ObservableProperty]
    private BusinessPartner? _selectedCustomer;

    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customerBranches = new();

    /// <summary>
    /// Null means no branch is chosen, and then the branch stats field is also null.
    /// </summary>
    [ObservableProperty]
    private BusinessPartner? _selectedBranch;

    /// <summary>
    /// Müşteri M-200 genel iskonto bilgisi
    /// </summary>
    [ObservableProperty]
    private CYRIVIA.Application.DTOs.Sales.CustomerDiscountDto? _customerGeneralDiscount;

    /// <summary>
    /// M-200 iskonto özeti (banner gösterimi için)
    /// </summary>
    [ObservableProperty]
    private string? _discountSummary;

    /// <summary>
    /// Müşteri Kredi Limiti (TL)
    /// </summary>
    [ObservableProperty]
    private decimal? _customerCreditLimit;

    /// <summary>
    /// Müşteri Kullanılan Kredi (TL) - Teslim edilmiş siparişlerin toplamı
    /// </summary>
    [ObservableProperty]
    private decimal _customerCreditUsed;

    /// <summary>
    /// Müşteri Kalan Kredi (TL)
    /// </summary>
    [ObservableProperty]
    private decimal? _customerAvailableCredit;

    /// <summary>
    /// Müşteri Kredi Hesabı Bloke mi?
    /// </summary>
    [ObservableProperty]
    private bool _customerCreditBlocked;

    /// <summary>
    /// Müşteri Kredi Blok Nedeni
    /// </summary>
    [ObservableProperty]
    private string? _customerCreditBlockReason;

    /// <summary>
    /// Kredi Durum Uyarısı (UI'da gösterilir)
    /// </summary>
    [ObservableProperty]
    private string? _creditStatusMessage;

    /// <summary>
    /// Kredi uyarısı var mı (banner gösterimi için)
    /// </summary>
    [ObservableProperty]
    private bool _hasCreditWarning;

    #region Context Strip Properties

    /// <summary>Müşteriye ait sipariş sayaç grubu.</summary>
    [ObservableProperty]
    private OrderPartyStats? _customerStats;

    /// <summary>Şube seçiliyse şubeye ait stats; yoksa null.</summary>
    [ObservableProperty]
    private OrderPartyStats? _branchStats;

    /// <summary>Seçili ürün karar paketi (stok + referans fiyat + son satış).</summary>
    [ObservableProperty]
    private ProductSalesInfo? _productInfo;

    /// <summary>Seçili müşterinin aktif BRANCHES'i var mı (yeni branch formu + chip göstermek için).</summary>
    [ObservableProperty]
    private bool _customerHasBranches;

    /// <summary>Bölgeden gelen "+ Yeni Branch" ile panel açıldı mı (BRANCHES=0 vb. durumda da form görünür).</summary>
    [ObservableProperty]
    private bool _isNewBranchMode;

    // New Branch Form Properties
    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Address> _shippingAddresses = [];

    /// <summary>
    /// Starts as an empty string rather than null, so the new branch form binds without null
    /// handling. The other new branch text fields below follow the same rule.
    /// </summary>
    [ObservableProperty]
    private string _newBranchName = "";

    [ObservableProperty]
    private string _newBranchPhone = "";

    [ObservableProperty]
    private string _newBranchEmail = "";

    [ObservableProperty]
    private string _newBranchContactPerson = "";

    [ObservableProperty]
    private string _newBranchAddressLine = "";

    /// <summary>
    /// Defaults to false, so the branch form starts without the customer's details.
    /// </summary>
    [ObservableProperty]
    private bool _useCustomerInfoForBranch;

    /// <summary>
    /// Starts as an empty collection rather than null, so the product picker binds before products
    /// load.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Product> _products = new();

    /// <summary>
    /// Null until a product is picked; the unit, price and product info fields depend on this
    /// choice.
    /// </summary>
    [ObservableProperty]
    private CYRIVIA.Domain.Entities.MDM.Product? _selectedProduct;

    /// <summary>
    /// Starts empty rather than null, so the unit picker binds before a product is chosen.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Unit> _units = [];

    [ObservableProperty]
    private CYRIVIA.Domain.Entities.MDM.Unit? _selectedUnit;

    /// <summary>
    /// Defaults to zero, so the price is zero until it is set.
    /// </summary>
    [ObservableProperty]
    private decimal _unitPrice;

    /// <summary>
    /// Defaults to zero, so no line discount applies until one is entered.
    /// </summary>
    [ObservableProperty]
    private decimal _discountPercentage;

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    [ObservableProperty]
    private string _productSearchText = "";

    #endregion
}
