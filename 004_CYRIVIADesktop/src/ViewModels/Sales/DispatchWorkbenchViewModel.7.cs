using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Integration;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Services.Integration;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Shared.Constants;
using CYRIVIA.Shared.Utilities;
using MahApps.Metro.IconPacks;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Phone number for the driver entered by hand on the desk; it starts empty and nothing here
    /// fills it from the order.
    /// </summary>
    [ObservableProperty] private string _elleSoforTel = string.Empty;

    [ObservableProperty] private ObservableCollection<SepetSiparisGrubu> _sepetGruplari = [];

    [ObservableProperty] private ObservableCollection<UrunOzetSatiri> _urunOzetleri = [];

    // P3-C3: Adres düzeltme modal
    [ObservableProperty] private bool _isAdresModalOpen;
    [ObservableProperty] private ObservableCollection<AdresDuzeltmeSatiri> _adresDuzeltmeSatirlari = [];
    [ObservableProperty] private string _adresModalHata = string.Empty;

    /// <summary>
    /// AdresModalHataVisible is a derived property, so it raises its own change notification
    /// whenever the error text changes; without this the error area would keep its old visibility.
    /// </summary>
    partial void OnAdresModalHataChanged(string value) =>
        OnPropertyChanged(nameof(AdresModalHataVisible));

    [ObservableProperty] private string _adresModalBaslik = "Adres Düzelt";

    // P3-C4: Paket düzeltme modal
    [ObservableProperty] private bool _isPaketModalOpen;
    [ObservableProperty] private ObservableCollection<PaketDuzeltmeSatiri> _paketDuzeltmeSatirlari = [];
    [ObservableProperty] private string _paketModalHata = string.Empty;

    /// <summary>
    /// Same pattern as the address modal: every change to the package error text refreshes
    /// PaketModalHataVisible.
    /// </summary>
    partial void OnPaketModalHataChanged(string value) =>
        OnPropertyChanged(nameof(PaketModalHataVisible));

    [ObservableProperty] private string _paketModalBaslik = "Paket Seçimi";

    // P3-C5: Sube atama modal
    [ObservableProperty] private bool _isSubeModalOpen;
    [ObservableProperty] private string _subeModalSiparisNo = string.Empty;
    [ObservableProperty] private string _subeModalMusteri = string.Empty;

    [ObservableProperty] private ObservableCollection<SubeSecenek> _subeSecenekleri = [];

    /// <summary>
    /// Only replacing the whole collection notifies IsSubeSecenekleriDolu; adding or removing items
    /// in the existing collection does not refresh it.
    /// </summary>
    partial void OnSubeSecenekleriChanged(ObservableCollection<SubeSecenek> value) =>
        OnPropertyChanged(nameof(IsSubeSecenekleriDolu));

    [ObservableProperty] private SubeSecenek? _seciliSube;

    /// <summary>
    /// SubeSecenekId is read from the selected branch, so it is re-notified on every selection
    /// change, including a change to null.
    /// </summary>
    partial void OnSeciliSubeChanged(SubeSecenek? value) =>
        OnPropertyChanged(nameof(SubeSecenekId));

    [ObservableProperty] private string _subeModalHata = string.Empty;

    partial void OnSubeModalHataChanged(string value) =>
        OnPropertyChanged(nameof(SubeModalHataVisible));

    /// <summary>
    /// Changing the lock state re-queries SaveSubeCommand's CanExecute, so the save button enables
    /// or disables as soon as the lock flips.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSubeCommand))]
    private bool _subeKaydiKilitli;

    [ObservableProperty] private string _subeModalDurumNotu = string.Empty;

    partial void OnSubeModalDurumNotuChanged(string value) =>
        OnPropertyChanged(nameof(SubeModalDurumNotuVisible));

    // Şube Kartı Modal
    [ObservableProperty] private bool _isSubeKartiModalOpen;

    [ObservableProperty] private string _subeKartiSiparisNo = string.Empty;

    [ObservableProperty] private string _subeKartiAnaMusteri = string.Empty;

    [ObservableProperty] private string _subeKartiKodu = string.Empty;

    [ObservableProperty] private string _subeKartiAd = string.Empty;

    [ObservableProperty]
    private string _subeKartiTelefon = string.Empty;

    [ObservableProperty]
    private ObservableCollection<TeslimatBolgesiSecenekDto> _teslimatBolgeleri = [];

    [ObservableProperty]
    private TeslimatBolgesiSecenekDto? _seciliTeslimatBolgesi;

    // Şube Kartı Modal — Sıra
    [ObservableProperty] private int? _subeKartiRotaSirasi;

    [ObservableProperty] private string _subeKartiModalHata = string.Empty;

    partial void OnSubeKartiModalHataChanged(string value) =>
        OnPropertyChanged(nameof(SubeKartiModalHataVisible));

    // Adres içeriği modal
    [ObservableProperty] private bool _isAdresIcerikModalOpen;

    [ObservableProperty] private string _adresIcerikSiparisNo = string.Empty;

    [ObservableProperty] private string _adresIcerikSahip = string.Empty;
}
