using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Infrastructure.Services.MDM;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim emri oluşturma ekranı BOM kalem kartı.
/// Formülün Primary aday + alternatif listesi tutulur; kullanıcı adayı değiştirebilir.
/// Seçim değiştiğinde <see cref="SecimDegisti"/> tetiklenir →
/// tüm kartlar "Yeterli" (stok) bayrağı yeniden hesaplar.
/// </summary>
public partial class UretimEmriKalemVM : ObservableObject
{
    public int BOMDetailId { get; init; }
    public string BirincilKod { get; init; } = "";
    public string BirincilAd { get; init; } = "";
    public decimal GerekenMiktar { get; init; }
    public int UnitId { get; init; }
    public string UnitCode { get; init; } = "";
    public ObservableCollection<AdayUrun> Adaylar { get; init; } = new();

    /// <summary>Seçim değişince parent (VM) çağırır → global yeterlilik tekrar hesaplanır.</summary>
    public Action? SecimDegisti;

    /// <summary>
    /// Changing the chosen candidate also raises change notifications for EtkinMiktar and
    /// IkameSecildi, because both are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EtkinMiktar), nameof(IkameSecildi))]
    private AdayUrun? _seciliAday;

    [ObservableProperty]
    private bool _yeterli;

    [ObservableProperty]
    private string _stokMetni = "";

    [ObservableProperty]
    private string? _grupDokumu;

    /// <summary>
    /// Only true with at least one alternative beside the primary candidate.
    /// </summary>
    public bool AlternatifVar => Adaylar.Count > 1;

    /// <summary>Seçili adayın override miktarı; yoksa orijinal gereken miktar.</summary>
    public decimal EtkinMiktar => SeciliAday?.OverrideQuantity ?? GerekenMiktar;

    /// <summary>
    /// False when no candidate is chosen, so an empty selection never counts as a substitute.
    /// </summary>
    public bool IkameSecildi => SeciliAday is not null && !SeciliAday.IsPrimary;

    /// <summary>
    /// Fires on every change of SeciliAday, including the first assignment, so the parent rechecks
    /// stock sufficiency for all lines; it does nothing until the parent has set SecimDegisti.
    /// </summary>
    partial void OnSeciliAdayChanged(AdayUrun? value) => SecimDegisti?.Invoke();
}
