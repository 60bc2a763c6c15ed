/*
 * Declares the bindable state of the delivery note creation screen. This covers source orders and
 * dispatch lists, customers and branches, products, units and warehouse stock, shipping addresses,
 * vehicles and drivers. It also holds the preview of the notes to be created and the line grid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using System;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    [ObservableProperty] private string _creationMode = string.Empty;

    [ObservableProperty] private ObservableCollection<SalesOrderDto> _salesOrders = new();
    [ObservableProperty] private string _orderSearchText = string.Empty;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customerBranches = new();
    /// <summary>
    /// "Tümü" is the preset shown before any source date range is picked.
    /// </summary>
    [ObservableProperty] private string _activeSourceDatePreset = "Tümü";

    [ObservableProperty] private ObservableCollection<DispatchListSelectionItem> _dispatchLists = new();

    [ObservableProperty] private ObservableCollection<DeliveryNotePreview> _previewNotes = new();
    /// <summary>
    /// Placeholder text shown in the preview area until a preview is built.
    /// </summary>
    [ObservableProperty] private string _previewSummary = "Sipariş seçildiğinde irsaliye parti/seri önizlemesi burada görünür.";

    [ObservableProperty] private ObservableCollection<DeliveryLineItem> _deliveryLines = new();

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<WarehouseStockItem> _warehouseItems = new();

    /// <summary>
    /// Set to today's date when the view model is created, not when the note is saved.
    /// </summary>
    [ObservableProperty] private DateTime _deliveryDate = DateTime.Today;

    [ObservableProperty] private ObservableCollection<Address> _shippingAddresses = new();

    [ObservableProperty] private ObservableCollection<CYRIVIA.Domain.Entities.Logistics.Vehicle> _vehicles = new();

    [ObservableProperty] private ObservableCollection<CYRIVIA.Domain.Entities.Logistics.Driver> _drivers = new();
}
