/*
 * Holds one product row whose KoliIci and PaletKoli values are edited through generated notifying
 * properties, each with its own editability flag and a note shown while that field is locked.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class PaketDuzeltmeSatiri : ObservableObject
{
    public int ProductId { get; init; }
    public string Kod { get; init; } = "";
    public string Ad { get; init; } = "";
    /// <summary>
    /// Both flags default to true, so a field stays editable unless the row's creator sets its flag
    /// to false.
    /// </summary>
    public bool KoliIciDuzenlenebilir { get; init; } = true;
    public bool PaletDuzenlenebilir { get; init; } = true;
    public bool Kaydedildi { get; set; }

    public string? KilitNotu { get; init; }
    /// <summary>
    /// A supplied KilitNotu replaces both default notes; without one, each field shows its own
    /// fixed text.
    /// </summary>
    public string KoliIciKilitNotu => KilitNotu ?? "Bu üründe varsayılan KOLİ ambalaj tanımı var — buradan yazılan değer bir sonraki ürün kaydında ambalaj senkronuyla ezilirdi; Ürün kartı ▸ Ambalaj sekmesinden güncelleyin.";
    public string PaletKilitNotu => KilitNotu ?? "Bu üründe varsayılan PALET ambalaj tanımı var — buradan yazılan değer bir sonraki ürün kaydında ambalaj senkronuyla ezilirdi; Ürün kartı ▸ Ambalaj sekmesinden güncelleyin.";

    /// <summary>
    /// Nullable, so an empty field stays distinct from zero.
    /// </summary>
    [ObservableProperty] private int? _koliIci;
    [ObservableProperty] private int? _paletKoli;
}
