/*
 * Holds the bindable state of a sales order entry screen: case-based quantity entry, the cart,
 * product lists for browsing, filtering and detail or zoom popups, and order header fields such as
 * dates, payment term, currency, address, contact and approver. Each field carries
 * [ObservableProperty], so the MVVM Toolkit generator emits a public property (CaseQuantity, Cart
 * and so on) that raises change notifications for bindings. No methods are declared here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    /// <summary>
    /// Nullable, so an empty input stays distinct from zero.
    /// </summary>
    [ObservableProperty] private decimal? _caseQuantity;
    [ObservableProperty] private int? _unitsPerCase;
    [ObservableProperty] private bool _useCaseEntry;

    /// <summary>
    /// Collections start as empty instances rather than null. Assigning a new collection goes
    /// through the generated setter and notifies bindings, while Add and Remove rely on
    /// ObservableCollection's own events.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CartLineItem> _cart = [];
    [ObservableProperty] private ObservableCollection<ProductDisplayItem> _displayProducts = [];
    [ObservableProperty] private ObservableCollection<ProductDisplayItem> _filteredDisplayProducts = [];
    [ObservableProperty] private ObservableCollection<ProductDisplayItem> _frequentProducts = [];
    [ObservableProperty] private ProductDisplayItem? _selectedProductDetail;
    [ObservableProperty] private bool _isProductDetailOpen;
    [ObservableProperty] private bool _isImageZoomOpen;
    /// <summary>
    /// Starts as "FIT" each time the view model is created.
    /// </summary>
    [ObservableProperty] private string _zoomMode = "FIT";
    [ObservableProperty] private string _productFilterText = "";
    [ObservableProperty] private ObservableCollection<ProductCategory> _categories = [];
    [ObservableProperty] private ProductCategory? _selectedCategoryFilter;
    [ObservableProperty] private bool _isLoadingProducts;

    /// <summary>
    /// Captured once, in local time including time of day; the delivery date is seven days later,
    /// so construction at Monday 10:00 gives the next Monday 10:00.
    /// </summary>
    [ObservableProperty] private DateTime _orderDate = DateTime.Now;
    [ObservableProperty] private DateTime _requestedDeliveryDate = DateTime.Now.AddDays(7);
    [ObservableProperty] private ObservableCollection<PaymentTerm> _paymentTerms = [];
    [ObservableProperty] private PaymentTerm? _selectedPaymentTerm;
    [ObservableProperty] private bool _isCustomerLoading;
    [ObservableProperty] private ObservableCollection<Currency> _currencies = [];
    [ObservableProperty] private Currency? _selectedCurrency;
    /// <summary>
    /// Starts at 1 until something assigns another rate.
    /// </summary>
    [ObservableProperty] private decimal _exchangeRate = 1m;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _customerPOReference;
    [ObservableProperty] private ObservableCollection<Address> _customerAddresses = [];
    [ObservableProperty] private Address? _selectedShippingAddress;
    [ObservableProperty] private ObservableCollection<CustomerContact> _customerContacts = [];
    [ObservableProperty] private CustomerContact? _selectedContact;
    /// <summary>
    /// Approver details are free-text nullable strings.
    /// </summary>
    [ObservableProperty] private string? _approvedByName;
    [ObservableProperty] private string? _approvedByTitle;
    [ObservableProperty] private string? _approvedByPhone;
    [ObservableProperty] private string? _approvedByEmail;
}
