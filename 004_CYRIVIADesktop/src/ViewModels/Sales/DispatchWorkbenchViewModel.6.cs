using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    // Havuz uyarıları — havuz listesinin üstündeki sarı banner.
    [ObservableProperty]
    public partial ObservableCollection<string> PoolWarnings { get; set; } = new();

    // Sol Kalemler / Sağ Özet paneli.
    [ObservableProperty]
    public partial bool IsKalemlerPaneliAcik { get; set; } = true;

    /// <summary>
    /// Opposite default to the items panel, so the screen opens with the left panel shown and the
    /// right summary closed.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSagPanelAcik { get; set; } = false;

    // Seçili orderline'lar.
    [ObservableProperty]
    public partial ObservableCollection<PoolLineItem> SelectedOrderLines { get; set; } = new();

    // Filtre 1: Arama (Fiş No / Sipariş No / Müşteri Adı)
    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    // Filtre 2: Tarih Aralığı
    [ObservableProperty]
    public partial string ActiveDatePreset { get; set; } = "Bugün"; // Bugün, Yarın, Bu Hafta, Tümü

    // Filtre 3: İl > İlçe > Bölge cascade — SelectedCity/SelectedDistrict/SelectedZone özelliklerinin
    // Changed handler'ları cascade'i yönetir.
    [ObservableProperty]
    public partial string SelectedZoneKey { get; set; } = ""; // Backend'e iletilen bölge anahtarı (FullZoneName)

    /// <summary>
    /// Filter flag for the order-line pool, exposed with change notification by the generated
    /// property.
    /// </summary>
    [ObservableProperty]
    public partial bool OnlyPartiallyShipped { get; set; }

    [ObservableProperty]
    public partial bool OnlyMissingAddress { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<IlSecenek> IlSecenekleri { get; set; } = new();

    /// <summary>
    /// Top of the city &gt; district &gt; zone cascade; its changed handler drives the choices
    /// below it.
    /// </summary>
    [ObservableProperty]
    public partial IlSecenek? SelectedCity { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<IlceSecenek> IlceSecenekleri { get; set; } = new();

    /// <summary>
    /// Middle step of the cascade; the choices offered depend on the selected city.
    /// </summary>
    [ObservableProperty]
    public partial IlceSecenek? SelectedDistrict { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<BolgeSecenek> BolgeSecenekleri { get; set; } = new();

    /// <summary>
    /// The zone picked here is separate from SelectedZoneKey, which is the string sent to the
    /// backend.
    /// </summary>
    [ObservableProperty]
    public partial BolgeSecenek? SelectedZone { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<UrunSecenek> UrunSecenekleri { get; set; } = new();

    [ObservableProperty]
    public partial UrunSecenek? SelectedProduct { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<MusteriSecenek> MusteriSecenekleri { get; set; } = new();

    [ObservableProperty]
    public partial MusteriSecenek? SelectedCustomer { get; set; }

    // Filtre 4: Araç & Şoför.
    [ObservableProperty]
    public partial ObservableCollection<VehicleSecenek> AvailableVehicles { get; set; } = new();

    [ObservableProperty]
    public partial VehicleSecenek? SelectedVehicle { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<SoforSecenek> AvailableDrivers { get; set; } = new();

    [ObservableProperty]
    public partial SoforSecenek? SelectedDriver { get; set; }

    /// <summary>
    /// Trailer plate is plain text, not chosen from a list.
    /// </summary>
    [ObservableProperty]
    public partial string TrailerPlate { get; set; } = "";

    /// <summary>
    /// Free-text plate entered by hand, kept separate from SelectedVehicle.
    /// </summary>
    [ObservableProperty]
    public partial string ManuelPlaka { get; set; } = "";

    // Filtre 5 — Sevk tarihi.
    [ObservableProperty]
    public partial DateTime? DispatchDate { get; set; }

    // Depo filtresi.
    [ObservableProperty]
    public partial int WarehouseId { get; set; }
    /// <summary>
    /// Choices for the warehouse filter; WarehouseId holds the chosen one as an int, and zero is
    /// its default before any choice.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<DepoSecenek> Warehouses { get; set; } = new();

    // Sepet ve iş emri oluşturma.
    [ObservableProperty]
    public partial VehicleLoadItem? Sepet { get; set; }

    // Elle Şoför Bilgisi
    [ObservableProperty]
    public partial bool IsElleSoforFormAcik { get; set; }

    /// <summary>
    /// Hand-entered driver name, used with the manual driver form instead of SelectedDriver.
    /// </summary>
    [ObservableProperty]
    public partial string ElleSoforAd { get; set; } = "";

    /// <summary>
    /// Held as a string, so leading zeros in the entered number are kept as typed.
    /// </summary>
    [ObservableProperty]
    public partial string ElleSoforTc { get; set; } = "";
}
