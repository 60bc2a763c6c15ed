using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Reporting;
using System.Collections.ObjectModel;
using WpfApp = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using AppServices = CYRIVIA.Application.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Controls;
using CYRIVIA.Application.DTOs.Common;
using CYRIVIA.Application.Services;
using CYRIVIA.Application.DTOs.Auth;
using CYRIVIA.Desktop.Security;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Common;
using CYRIVIA.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using CYRIVIA.Application.Common;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    [ObservableProperty] private string _creationMode = string.Empty;

    /// <summary>
    /// Both mode-only flags derive from CreationMode, so the view must be told they changed too.
    /// </summary>
    partial void OnCreationModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLoadedSourceModeOnly));
        OnPropertyChanged(nameof(IsFreeModeOnly));
        // Switching to free mode without a customer loads the customer list; any other change
        // resets the pending save type.
        if (value == "Free" && SelectedCustomer is null)
            _ = LoadCustomersAsync();
        else
            PendingSaveTypeCode = null;
    }

    [ObservableProperty] private bool _isOrderPickerOpen;

    [ObservableProperty] private ObservableCollection<SalesOrderDto> _salesOrders = new();
    [ObservableProperty] private SalesOrderDto? _selectedOrder;

    /// <summary>
    /// Every order change reloads its customer, and selecting a customer in turn reloads its
    /// branches.
    /// </summary>
    partial void OnSelectedOrderChanged(SalesOrderDto? value) => _ = LoadOrderCustomerAsync();

    [ObservableProperty] private int _checkedOrderCount;
    [ObservableProperty] private string _orderSearchText = string.Empty;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    partial void OnSelectedCustomerChanged(BusinessPartner? value) => _ = LoadBranchesAsync();

    [ObservableProperty] private ObservableCollection<BusinessPartner> _customerBranches = new();
    [ObservableProperty] private BusinessPartner? _selectedBranch;

    /// <summary>
    /// Shipping addresses depend on the branch, so they are rebuilt whenever the branch changes.
    /// </summary>
    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        LoadShippingAddresses();
    }
    [ObservableProperty] private bool _customerHasBranches;
    [ObservableProperty] private DateTime? _sourceStartDate;
    [ObservableProperty] private DateTime? _sourceEndDate;
    /// <summary>
    /// "Tümü" is the preset shown before any source date range is picked.
    /// </summary>
    [ObservableProperty] private string _activeSourceDatePreset = "Tümü";

    [ObservableProperty] private bool _isCustomerLoading;

    /// <summary>
    /// Raising the loading flag cancels any pending selection rollback and empties the preview, so
    /// notes built for the previous customer never stay visible while the new customer's data
    /// loads.
    /// </summary>
    partial void OnIsCustomerLoadingChanged(bool value)
    {
        if (value)
        {
            _cancelSelectionRollbackCts?.Cancel();
            _ = PreviewNotes.BulkClearAsync();
            // The grid filter is left in place here so the user's filtering survives a customer
            // switch.
            ClearGeneratedPreview(clearGridFilter: false);
            // Both are re-announced because the preview collection was cleared in bulk rather than
            // item by item.
            OnPropertyChanged(nameof(PreviewNotes));
            OnPropertyChanged(nameof(IsPreviewReady));
        }
    }

    [ObservableProperty] private ObservableCollection<DispatchListSelectionItem> _dispatchLists = new();
    [ObservableProperty] private DispatchListSelectionItem? _selectedDispatchList;
    /// <summary>
    /// A new dispatch list replaces the preview with that list's notes.
    /// </summary>
    partial void OnSelectedDispatchListChanged(DispatchListSelectionItem? value) => _ = LoadDispatchListPreviewAsync();

    [ObservableProperty] private ObservableCollection<DeliveryNotePreview> _previewNotes = new();
    [ObservableProperty] private bool _isPreviewReady;
    [ObservableProperty] private string _previewSummary = "Sipariş seçildiğinde irsaliye parti/seri önizlemesi burada görünür.";

    [ObservableProperty] private ObservableCollection<DeliveryLineItem> _deliveryLines = new();
    [ObservableProperty] private DeliveryLineItem? _selectedLine;
    /// <summary>
    /// The selected line drives the warehouse stock list, which is reloaded on each change.
    /// </summary>
    partial void OnSelectedLineChanged(DeliveryLineItem? value) => _ = LoadWarehouseStockAsync();

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<WarehouseStockItem> _warehouseItems = new();
    [ObservableProperty] private WarehouseStockItem? _selectedWarehouseItem;
    /// <summary>
    /// Picking a stock row copies its data onto the delivery line at once.
    /// </summary>
    partial void OnSelectedWarehouseItemChanged(WarehouseStockItem? value) => ApplySelectedWarehouseItem(value);

    [ObservableProperty] private DateTime _deliveryDate = DateTime.Today;

    [ObservableProperty] private ObservableCollection<Address> _shippingAddresses = new();
    [ObservableProperty] private Address? _selectedShippingAddress;
    partial void OnSelectedShippingAddressChanged(Address? value)
    {
    }

    [ObservableProperty] private ObservableCollection<CYRIVIA.Domain.Entities.Logistics.Vehicle> _vehicles = new();
    [ObservableProperty] private CYRIVIA.Domain.Entities.Logistics.Vehicle? _selectedVehicle;
    partial void OnSelectedVehicleChanged(CYRIVIA.Domain.Entities.Logistics.Vehicle? value) 
    {
        // A chosen driver is kept only while their default vehicle is the one selected; picking
        // any other vehicle, or clearing it (null Id), drops the driver selection.
        if (SelectedDriver is not null && SelectedDriver.DefaultVehicleId != value?.Id)
        {
            Task.Run(() => ClearDriverSelectionAsync());
        }
    }

    [ObservableProperty] private ObservableCollection<CYRIVIA.Domain.Entities.Logistics.Driver> _drivers = new();
}
