using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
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
        EInvoiceScenario.Commercial => "Ticari Fatura",
        EInvoiceScenario.Basic => "Temel Fatura",
        EInvoiceScenario.Export => "İhracat Faturası",
        EInvoiceScenario.PassengerAccompanied => "Yolcu Beraberi",
        EInvoiceScenario.EArchive => "e-Arşiv Fatura",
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

    // Kaynak seçimi (İrsaliye veya Sipariş)
    [ObservableProperty]
    private string _sourceType = "";

    // Tarih filtreleri (GLOBAL - tüm kaynak seçimi ekranı için ortak)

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

    [ObservableProperty]
    private ObservableCollection<SalesOrderDto> _salesOrders = [];

    // Cari hesap
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = [];

    [ObservableProperty]
    private string _selectedCustomerName = "";

    // Şube (Lokasyon)
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customerBranches = [];

    // Cari istatistikleri

    // Ürün bilgisi (tek ürünlü fatura için)

    // Yükleniyor

    // Fatura kalemleri (çok ürünlü fatura için)
    [ObservableProperty]
    private ObservableCollection<InvoiceLineItem> _invoiceLines = [];

    // Yeni eklenen satır (UI'da focus için)

    // Ürünler
    [ObservableProperty]
    private ObservableCollection<Product> _products = [];
}
