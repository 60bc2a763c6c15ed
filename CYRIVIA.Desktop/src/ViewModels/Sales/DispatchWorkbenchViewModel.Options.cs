/*
 * Declares the option records the dispatch workbench lists in its pickers, along with a
 * property-change hook and a predicate that excludes the current warehouse.
 */
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Raises a change notice for KayitBasariUyariVar on each new value, so its bindings re-read
    /// it.
    /// </summary>
    partial void OnKayitBasariUyariChanged(string value) { OnPropertyChanged(nameof(KayitBasariUyariVar)); }

    /// <summary>
    /// True for every option except the one whose Id equals WarehouseId.
    /// </summary>
    private bool MevcutDepoDegilMi(DepoSecenek d) => d.Id != WarehouseId;

    public record IlSecenek(int Id, string Ad);

    public record IlceSecenek(string Ad);

    public record BolgeSecenek(string Key, string Ad);

    public record MusteriSecenek(int Id, string Ad);

    public record DepoSecenek(int Id, string? Ad);

    /// <summary>Araç seçeneği; şablon araç (plakasız kapasite tanımı) Sablon ile işaretlidir.</summary>
    public record VehicleSecenek(int Id, string? Plaka, string Tip, decimal? M3, int? Palet, decimal? Kg, bool Frigo, string? Dorse, bool Sablon)
    {
        /// <summary>
        /// Example: Plaka null, Tip "TIR", Sablon true gives "(plakasız) — TIR [şablon]"; a blank
        /// Tip adds no separator.
        /// </summary>
        public string Gosterim => (string.IsNullOrWhiteSpace(Plaka) ? "(plakasız)" : Plaka) + (string.IsNullOrWhiteSpace(Tip) ? "" : " — " + Tip) + (Sablon ? " [şablon]" : "");
    }

    /// <summary>Şoför seçeneği; Id 0 kartı olmayan (elle girilen) şofördür, Not bunu açıklar.</summary>
    public record SoforSecenek(int Id, string AdSoyad, string? TcNo, string? Telefon, string? Not);

    public partial record UrunSecenek(int Id, string Kod, string Ad)
    {
        /// <summary>
        /// Kod "A1" and Ad "Su" give "A1 — Su".
        /// </summary>
        public string Gosterim => Kod + " — " + Ad;
    }
}
