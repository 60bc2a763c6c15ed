/*
 * Keeps the delivery-note wizard's state consistent as bound properties change. Each generated
 * On...Changed hook copies dependent values (driver details, plates, warehouse id), raises
 * notifications for derived flags and may start an un-awaited load. Most hooks end with
 * ValidateCurrentStep so the current step's validity follows the latest input. Customer and branch
 * changes each take a new request id from _customerCascade and pass it to their loaders. The
 * _suppressCustomerAutoLoad and _suppressFocusRequests flags let assignments made from code skip
 * the reset-and-reload path.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared;
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// İrsaliye Wizard'ı ViewModel'i
/// Adım 1: Sipariş Seçimi
/// Adım 2: Hedef Müşteri ve Şube Seçimi
/// Adım 3: Sevkiyat & Nakliye (Plaka, Şoför, Taşıyıcı)
/// Adım 4: Sevkiyat Kalemleri
/// Adım 5: Önizleme & Kayıt
/// </summary>
public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    #region Observable Properties

    [ObservableProperty]
    private Driver? _selectedDriver;

    [ObservableProperty]
    private string _vehiclePlate = "";

    [ObservableProperty]
    private string _trailerPlate = "";

    [ObservableProperty]
    private string _driverName = "";

    [ObservableProperty]
    private string _driverPhone = "";

    /// <summary>
    /// Picking a driver overwrites name, TC number and phone; clearing the selection (null) keeps
    /// whatever was typed.
    /// </summary>
    partial void OnSelectedDriverChanged(Driver? value)
    {
        if (value != null)
        {
            DriverName = value.FullName;
            DriverTcNo = value.TcNo;
            DriverPhone = value.Phone;
        }
        ValidateCurrentStep();
    }

    /// <summary>
    /// Only a non-template vehicle with a non-blank plate fills the plate fields, so plates entered
    /// by hand otherwise survive.
    /// </summary>
    partial void OnSelectedVehicleChanged(Vehicle? value)
    {
        if (value != null && !value.IsTemplate && !string.IsNullOrWhiteSpace(value.PlateNumber))
        {
            VehiclePlate = value.PlateNumber;
            TrailerPlate = value.TrailerPlate;
        }
        ValidateCurrentStep();
    }

    [ObservableProperty]
    private string _driverTcNo = "";

    [ObservableProperty]
    private string _carrier = "";

    partial void OnCarrierChanged(string value) => ValidateCurrentStep();

    [ObservableProperty]
    private string _shippingMethod = "OwnVehicle";

    /// <summary>
    /// IsCargoMode and IsVehicleMode are derived from ShippingMethod, so they get no notification
    /// unless it is raised here.
    /// </summary>
    partial void OnShippingMethodChanged(string value)
    {
        OnPropertyChanged(nameof(IsCargoMode));
        OnPropertyChanged(nameof(IsVehicleMode));
        ValidateCurrentStep();
    }

    [ObservableProperty]
    private string _trackingNumber = "";

    [ObservableProperty]
    private string _notes = "";

    [ObservableProperty]
    private string _deliveryNoteNumber = "";

    /// <summary>İlişkili Sipariş ID (opsiyonel)</summary>
    [ObservableProperty]
    private int? _salesOrderId;

    [ObservableProperty]
    private int _customerId;

    [ObservableProperty]
    private int? _warehouseId;

    #endregion

    #region Mod Seçimi

    /// <summary>
    /// Each mode clears the selections that belong to the other modes. Manual mode adds a phantom
    /// row for typing lines. Order and dispatch-list modes remove phantom rows and reload their
    /// source list without awaiting it.
    /// </summary>
    partial void OnCreationModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsOrderMode));
        OnPropertyChanged(nameof(IsManualMode));
        OnPropertyChanged(nameof(IsDispatchListMode));
        OnPropertyChanged(nameof(MiktarKilitli));

        if (IsManualMode)
        {
            SelectedOrder = null;
            SelectedDispatchList = null;
            EnsurePhantomRow();   // hayalet satır
        }
        if (IsOrderMode)
        {
            SelectedDispatchList = null;
            RemovePhantomRows();
            _ = LoadOrdersAsync();
        }
        if (IsDispatchListMode)
        {
            SelectedOrder = null;
            RemovePhantomRows();
            _ = LoadDispatchListsAsync();
        }
        ValidateCurrentStep();
    }

    #endregion

    #region Sipariş Seçimi (Adım 1)

    /// <summary>
    /// Details load only when the picker is closed and no orders are checked. Setting CreationMode
    /// to SIPARIS then runs OnCreationModeChanged, which clears SelectedDispatchList and reloads
    /// orders.
    /// </summary>
    partial void OnSelectedOrderChanged(SalesOrderDto? value)
    {
        // Seçici açıkken yalnızca doğrulamayı güncelle.
        if (IsOrderPickerOpen)
        {
            ValidateCurrentStep();
            return;
        }

        if (value != null && CheckedOrderCount == 0)
        {
            _ = LoadOrderDetailsAsync(value.Id);
            CreationMode = "SIPARIS";
        }
        ValidateCurrentStep();
    }

    /// <summary>
    /// Search text reloads the list only while the picker is open.
    /// </summary>
    partial void OnOrderSearchTextChanged(string value)
    {
        if (IsOrderPickerOpen)
            _ = LoadOrdersAsync();
    }

    #endregion

    #region Hedef Müşteri ve Şube

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // A user pick that differs from the customer already set drops the order links. For
        // example, CustomerId 12 came from an order and customer 15 is picked, so
        // DropOrderBindings runs and the note is saved as manual.
        if (!_suppressCustomerAutoLoad && value != null && CustomerId > 0 && value.Id != CustomerId)
        {
            if (_sourceOrderIds.Count > 0 || SalesOrderId.HasValue)
            {
                DropOrderBindings();
                SetError("Sipariş bağı kaldırıldı: seçilen müşteri kaynak siparişin müşterisinden farklı. İrsaliye manuel olarak kaydedilecek.");
            }
        }

        // If a branch was selected, clearing it runs OnSelectedBranchChanged with its own request
        // id. The Begin call on the next line then issues a newer id.
        SelectedBranch = null;
        var requestId = _customerCascade.Begin();
        // When suppressed, only validation runs; the lists and the pending address stay untouched.
        if (_suppressCustomerAutoLoad)
        {
            ValidateCurrentStep();
            return;
        }

        _pendingShippingAddressId = null;
        if (value != null)
        {
            // Old branch and address data is cleared before the load starts. Setting
            // IsCustomerLoading also triggers validation through its own hook.
            CustomerBranches.Clear();
            CustomerHasBranches = false;
            ShippingAddresses.Clear();
            SelectedShippingAddress = null;
            IsCustomerLoading = true;
            _ = LoadCustomerThenFocusAsync(value.Id, requestId);
        }
        else
        {
            // With no customer, the statistics and product info are cleared as well.
            CustomerBranches.Clear();
            CustomerHasBranches = false;
            ShippingAddresses.Clear();
            SelectedShippingAddress = null;
            IsCustomerLoading = false;
            CustomerStats = null;
            BranchStats = null;
            ProductInfo = null;
        }
        ValidateCurrentStep();
    }

    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        var requestId = _customerCascade.Begin();
        // The pending shipping address is kept while either suppression flag is set.
        if (!_suppressFocusRequests && !_suppressCustomerAutoLoad)
            _pendingShippingAddressId = null;

        // With no branch, addresses fall back to the selected customer's own.
        if (value != null)
            _ = LoadBranchThenFocusAsync(value.Id, _suppressFocusRequests, requestId);
        else if (SelectedCustomer != null)
            _ = LoadCustomerAddressesAsync(SelectedCustomer.Id, requestId);

        ValidateCurrentStep();
    }

    partial void OnSelectedWarehouseItemChanged(WarehouseStockItem? value)
    {
        OnPropertyChanged(nameof(SelectedWarehouse));
        // A null item leaves WarehouseId null.
        WarehouseId = value?.Warehouse.Id;
        ValidateCurrentStep();
    }

    partial void OnSelectedShippingAddressChanged(Address? value)
    {
        ValidateCurrentStep();
    }

    partial void OnIsCustomerLoadingChanged(bool value) => ValidateCurrentStep();

    #endregion

    #region Sipariş Detayları

    partial void OnSelectedDispatchListChanged(DispatchListSelectionItem? value)
    {
        if (value != null)
            _ = LoadDispatchListDetailsAsync(value.Id);
        ValidateCurrentStep();
    }

    partial void OnSelectedLineChanged(DeliveryLineItem? value)
    {
        // Product info loads only for a positive product id with a customer selected; in every
        // other case it is cleared.
        var productId = value?.ProductId ?? 0;
        if (productId > 0 && SelectedCustomer != null)
        {
            _ = LoadProductInfoAsync(productId, SelectedCustomer.Id);
            return;
        }
        ProductInfo = null;
    }

    #endregion

    #region İrsaliye Bütçesi & Ön Ödeme

    [ObservableProperty]
    private OrderPartyStats? _customerStats;

    [ObservableProperty]
    private OrderPartyStats? _branchStats;

    [ObservableProperty]
    private bool _showAmounts;

    partial void OnShowAmountsChanged(bool value)
    {
        // Amounts are computed only when switching on; switching off leaves DeliveryAmounts as it
        // was.
        if (value)
            _ = ComputeAmountsAsync();
    }

    [ObservableProperty]
    private ProductSalesInfo? _productInfo;

    [ObservableProperty]
    private DeliveryAmountsInfo? _deliveryAmounts;

    #endregion

    #region Steps Navigation

    /// <summary>
    /// IsLastStep is derived from CurrentStep.
    /// </summary>
    partial void OnCurrentStepChanged(int value) => OnPropertyChanged(nameof(IsLastStep));

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;

    #endregion
}
