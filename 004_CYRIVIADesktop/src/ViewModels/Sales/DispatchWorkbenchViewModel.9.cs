using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Raises change for the derived flag too, since bindings to KayitBasariUyariVar otherwise
    /// never refresh when the text changes.
    /// </summary>
    partial void OnKayitBasariUyariChanged(string _v) { OnPropertyChanged(nameof(KayitBasariUyariVar)); }

    /// <summary>
    /// True for every choice except the one whose Id equals WarehouseId.
    /// </summary>
    private bool MevcutDepoDegilMi(DepoSecenek d) => d.Id != WarehouseId;

    public record IlSecenek(int Id, string Ad);

    public record IlceSecenek(string Ad);

    public partial record UrunSecenek(int Id, string Kod, string Ad)
    {
        public string Gosterim => Kod + " — " + Ad;
    }
}
