using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Desktop.ViewModels.Purchase;
using CYRIVIA.Desktop.ViewModels.Purchase.PurchaseOrders;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>e-İrsaliye panoya düşen irsaliyelerin import ekranı.</summary>
public partial class InboxEDespatchesViewModel : PageViewModel
{
    /// <summary>
    /// CommunityToolkit.Mvvm generates a public property from each field, such as ConnectionStatus,
    /// which raises change notifications. Bind to that property, and assign through it rather than
    /// the field so the view updates.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = "Kontrol ediliyor…";

    [ObservableProperty]
    private IntegratorSettings? _activeIntegrator;

    /// <summary>
    /// The status filter starts at "PENDING", while the import-state and sender-kind filters below
    /// start at "all".
    /// </summary>
    [ObservableProperty]
    private string _selectedStatus = "PENDING";

    [ObservableProperty]
    private string _selectedImportState = "all";

    [ObservableProperty]
    private string _selectedSenderKind = "all";

    [ObservableProperty]
    private bool _isDetailModalOpen;

    [ObservableProperty]
    private bool _isDetailLoading;

    [ObservableProperty]
    private EDespatchSummary? _detailHeader;

    [ObservableProperty]
    private string? _detailError;

    [ObservableProperty]
    private string? _detailVehicleText;

    [ObservableProperty]
    private decimal _detailTotalQuantity;

    [ObservableProperty]
    private string? _detailImportInfo;

    [ObservableProperty]
    private bool _canImportFromDetail;

    [ObservableProperty]
    private bool _isLoadingVehicles;

    /// <summary>
    /// This is read with VehicleTotal as a progress count. Both start at zero.
    /// </summary>
    [ObservableProperty]
    private int _vehicleProgress;

    [ObservableProperty]
    private int _vehicleTotal;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// This stays null until an import assigns it, so "nothing imported yet" can't be mistaken for
    /// a real receipt id.
    /// </summary>
    [ObservableProperty]
    private int? _lastImportedGoodsReceiptId;

    [ObservableProperty]
    private bool _isImportModalOpen;

    [ObservableProperty]
    private bool _isProductSearchOpen;

    /// <summary>Mal kabul import adayları — eşleşme durumuyla.</summary>
    [ObservableProperty]
    private ObservableCollection<ProductMatchLineVM> _importLines;

    [ObservableProperty]
    private ProductMatchLineVM? _selectedImportLine;

    [ObservableProperty]
    private int _matchedCount;

    [ObservableProperty]
    private int _unmatchedCount;

    [ObservableProperty]
    private string? _importSupplierName;

    [ObservableProperty]
    private string? _importNoteNumber;

    [ObservableProperty]
    private string? _importNoteDate;

    [ObservableProperty]
    private string? _importStatusMessage;

    [ObservableProperty]
    private string? _importStatusColor;

    [ObservableProperty]
    private bool _importIsProcessing;

    /// <summary>
    /// This is zero, the int default, until a warehouse is assigned.
    /// </summary>
    [ObservableProperty]
    private int _selectedWarehouseId;

    [ObservableProperty]
    private ObservableCollection<WarehouseSelectItem> _warehouses;

    [ObservableProperty]
    private string? _productSearchText;

    [ObservableProperty]
    private ObservableCollection<ProductSearchItem> _productSearchResults;

    /// <summary>Satır popup'ı — satırın kodu/adıyla eşleşen sipariş fıkraları (Beklenen).</summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseOrderOptionVM> _importOrderOptions;

    [ObservableProperty]
    private PurchaseOrderOptionVM? _selectedImportOrder;
}
