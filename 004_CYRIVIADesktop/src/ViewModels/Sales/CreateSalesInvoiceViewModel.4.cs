using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Configuration;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    /// <summary>Fatura tipi kodunu display text'e çevirir</summary>
    public static string GetInvoiceTypeText(string code) => code switch
    {
        "SATIS" => "Satış Faturası",
        "IADE" => "İade Faturası",
        "TEVKIFAT" => "Tevkifatlı Fatura",
        "ISTISNA" => "İstisna Faturası",
        "OZELMATRAH" => "Özel Matrah Faturası",
        "IHRACKAYITLI" => "İhraç Kayıtlı Fatura",
        _ => code
    };

    /// <summary>EInvoiceScenario enum'ını display text'e çevirir</summary>
    public static string GetScenarioText(EInvoiceScenario scenario) => scenario switch
    {
        EInvoiceScenario.TICARIFATURA => "Ticari Fatura",
        EInvoiceScenario.TEMELFATURA => "Temel Fatura",
        EInvoiceScenario.IHRACAT => "İhracat Faturası",
        EInvoiceScenario.YOLCUBERABERIFATURA => "Yolcu Beraberi",
        EInvoiceScenario.EARSIVFATURA => "e-Arşiv Fatura",
        _ => scenario.ToString()
    };

    /// <summary>Kaynak tipini display text'e çevirir</summary>
    public string GetSourceTypeText() => SourceType switch
    {
        "IRSALIYE" => "İrsaliyeden",
        "SIPARIS" => "Siparişten",
        "MANUEL" => "Manuel",
        _ => SourceType
    };
    /// <summary>
    /// Index of the wizard step being shown; starts at 0, the first step.
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 0;

    /// <summary>
    /// True from the start, so the first step can move forward before any choice is made.
    /// </summary>
    [ObservableProperty]
    private bool _canGoNext = true;

    [ObservableProperty]
    private bool _canGoPrevious;

    /// <summary>
    /// Starts false; nothing in this class sets it, so saving stays disabled until other code does.
    /// </summary>
    [ObservableProperty]
    private bool _canSave;

    // Kaynak seçimi (İrsaliye veya Sipariş)
    [ObservableProperty]
    private string _sourceType = "";

    /// <summary>
    /// The two picker flags are separate, so both delivery note and order pickers could be open at
    /// once unless other code prevents it.
    /// </summary>
    [ObservableProperty]
    private bool _isDeliveryNotePickerOpen;

    [ObservableProperty]
    private bool _isOrderPickerOpen;

    [ObservableProperty]
    private string _sourceBranchName = "";

    // Tarih filtreleri (GLOBAL - tüm kaynak seçimi ekranı için ortak)
    [ObservableProperty]
    private DateTime? _sourceStartDate;

    /// <summary>
    /// Null on either date leaves that side of the range open; with both null and the "all" preset
    /// no date filter applies.
    /// </summary>
    [ObservableProperty]
    private DateTime? _sourceEndDate;

    [ObservableProperty]
    private string _activeSourceDatePreset = "all";

    // Seçilebilir kaynaklar
    [ObservableProperty]
    private ObservableCollection<DeliveryNoteDto> _deliveryNotes = [];

    /// <summary>
    /// Several delivery notes can be picked together, while an order is a single selection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DeliveryNoteDto> _selectedDeliveryNotes = [];

    [ObservableProperty]
    private string _deliveryNoteSearchText = "";

    /// <summary>
    /// Null means notes from every customer are listed.
    /// </summary>
    [ObservableProperty]
    private int? _deliveryNoteCustomerFilter;

    [ObservableProperty]
    private ObservableCollection<SalesOrderDto> _salesOrders = [];

    [ObservableProperty]
    private SalesOrderDto? _selectedOrder;

    // Cari hesap
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = [];

    [ObservableProperty]
    private BusinessPartner? _selectedCustomer;

    [ObservableProperty]
    private string _selectedCustomerName = "";

    /// <summary>
    /// Kept beside the selected customer object; 0 is the default until a customer is chosen.
    /// </summary>
    [ObservableProperty]
    private int _selectedCustomerId;

    // Şube (Lokasyon)
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customerBranches = [];

    [ObservableProperty]
    private BusinessPartner? _selectedBranch;

    [ObservableProperty]
    private bool _customerHasBranches;

    // Cari istatistikleri
    [ObservableProperty]
    private OrderPartyStats _customerStats = new();

    /// <summary>
    /// Starts as an empty stats object rather than null, so bindings work before a branch is
    /// chosen.
    /// </summary>
    [ObservableProperty]
    private OrderPartyStats _branchStats = new();

    // Ürün bilgisi (tek ürünlü fatura için)
    [ObservableProperty]
    private ProductSalesInfo _productInfo = new();

    // Yükleniyor
    [ObservableProperty]
    private bool _isCustomerLoading;

    // Fatura kalemleri (çok ürünlü fatura için)
    [ObservableProperty]
    private ObservableCollection<InvoiceLineItem> _invoiceLines = [];

    /// <summary>
    /// Line currently highlighted in the grid; null when nothing is selected.
    /// </summary>
    [ObservableProperty]
    private InvoiceLineItem? _selectedLine;

    // Yeni eklenen satır (UI'da focus için)
    [ObservableProperty]
    private InvoiceLineItem? _lastAddedLine;

    // Ürünler
    [ObservableProperty]
    private ObservableCollection<Product> _products = [];
}
