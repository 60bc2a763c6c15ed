/*
 * Display and selection rows for dispatch order entry: a product summary line, an
 * address-correction row whose chosen address raises change notifications, and plain option
 * records for addresses and branches.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public record UrunOzetSatiri(string Kod, string Ad, int Koli, decimal Miktar, string Birim)
{
    /// <summary>
    /// The N0 format drops decimals and groups thousands, and TrimEnd removes the trailing space
    /// when Birim is empty, so Miktar 1500 with Birim "" gives "1,500" under en-US.
    /// </summary>
    public string MiktarGosterim => $"{Miktar:N0} {Birim}".TrimEnd();
}

public partial class AdresDuzeltmeSatiri : ObservableObject
{
    public int OrderId { get; init; }
    public string OrderNumber { get; init; } = "";
    public string? EksikNotu { get; init; }
    public string MusteriGosterim { get; init; } = "";
    public ObservableCollection<AdresSecenek> Adresler { get; init; } = new();
    public bool Kaydedildi { get; set; }

    [ObservableProperty] private AdresSecenek? _seciliAdres;
    /// <summary>
    /// Recomputed from Adresler on each read and raises no notification of its own.
    /// </summary>
    public bool AdresYok => Adresler.Count == 0;
}

public record AdresSecenek(int Id, string Gosterim);

public record SubeSecenek(int? Id, string Ad);
