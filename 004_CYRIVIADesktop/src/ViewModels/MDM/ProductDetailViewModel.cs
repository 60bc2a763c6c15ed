using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Common.Models;
using CYRIVIA.Shared.Models.MDM;
using CYRIVIA.Desktop.Common;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    public partial class ProductDetailViewModel : PageViewModel
    {
        /// <summary>
        /// Each [ObservableProperty] field generates a public property, e.g. CategoryName from
        /// _categoryName, that raises PropertyChanged. Bind to and assign the property, not the
        /// field, or the view won't refresh. The class must stay partial for the generator.
        /// </summary>
        [ObservableProperty] private string _categoryName;
        [ObservableProperty] private string _brandName;
        [ObservableProperty] private string _unitName;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private string? _gtin;
        [ObservableProperty] private string? _imageUrl;
        /// <summary>
        /// Holds the rendered barcode image. Assigning a new instance notifies any bound image
        /// control.
        /// </summary>
        [ObservableProperty] private System.Windows.Media.ImageSource? _barcodeImageSource;
        [ObservableProperty] private bool _isHalalCertified;
        [ObservableProperty] private bool _isOrganicCertified;
        [ObservableProperty] private bool _isDiscountExempt;
        [ObservableProperty] private bool _requiresLotTracking;
        [ObservableProperty] private bool _requiresExpiryDate;
        [ObservableProperty] private bool _requiresTemperatureControl;
        [ObservableProperty] private bool _containsGluten;
        [ObservableProperty] private string? _certificationNumber;
        [ObservableProperty] private string? _taxCode;

        // Financial & Logistical
        [ObservableProperty] private decimal? _standardCost;
        /// <summary>
        /// Prices and weights are nullable, so null means "no value given" and stays distinct from
        /// an entered 0.
        /// </summary>
        [ObservableProperty] private decimal? _listPrice;
        [ObservableProperty] private string _currencyCode;
        [ObservableProperty] private decimal? _netWeight;
        [ObservableProperty] private decimal? _grossWeight;
        [ObservableProperty] private int? _shelfLifeDays;
        [ObservableProperty] private int? _packQuantity;
        [ObservableProperty] private int? _casesPerPallet;
        [ObservableProperty] private decimal? _pieceNetWeightKg;

        // Dynamic Per-Packaging Logistics
        [ObservableProperty] private int? _dynPackQuantity;
        /// <summary>
        /// These per-case values are kept apart from PackQuantity and CasesPerPallet above. Nothing
        /// here keeps the two sets in sync.
        /// </summary>
        [ObservableProperty] private decimal? _caseNetWeightKg;
        [ObservableProperty] private decimal? _caseTareWeightKg;
        [ObservableProperty] private decimal? _caseGrossWeightKg;
        [ObservableProperty] private decimal? _caseLength;
        [ObservableProperty] private decimal? _caseWidth;
        [ObservableProperty] private decimal? _caseHeight;
        [ObservableProperty] private int? _dynCasesPerPallet;
        [ObservableProperty] private string? _cartonProductName;

        [ObservableProperty] private string _accountingGroupName;
        /// <summary>
        /// Unlike the nullable fields, these read 0 until set, which looks the same as a real zero.
        /// </summary>
        [ObservableProperty] private decimal _currentStock;
        [ObservableProperty] private int _pendingOrdersCount;
    }
}
