using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ambalaj tanım sihirbazında seçilebilen boş koli ürün kartı (ve seçili satıra benzerliği).</summary>
public sealed class KoliAdayi
{
    public KoliAdayi(int productId, string? productCode, string? productName)
    {
        ProductId = productId;
        ProductCode = productCode ?? string.Empty;
        ProductName = productName ?? string.Empty;
    }

    public int ProductId { get; }
    public string ProductCode { get; }
    public string ProductName { get; }
    public double Skor { get; set; }
}

/// <summary>
/// Ambalaj tanım sihirbazının bir satırı: paketlenen mamul, oluşturulacak koli tanımı, önerilen
/// ve seçilen koli ürünü, istenirse koliye bağlı palet tanımı.
/// </summary>
public partial class AmbalajEslestirmeRow : ObservableObject
{
    public int ProductId { get; init; }
    public string? ProductCode { get; init; }
    public string? ProductName { get; init; }
    public bool PaketlemeGordu { get; init; }

    [ObservableProperty] private string _packageCode = string.Empty;
    [ObservableProperty] private string _packageName = string.Empty;
    [ObservableProperty] private decimal _contentQuantity;
    [ObservableProperty] private decimal _totalBaseQuantity;
    [ObservableProperty] private decimal? _grossWeight;
    [ObservableProperty] private decimal? _tareWeight;
    [ObservableProperty] private decimal _paletIcerik;
    [ObservableProperty] private bool _paletOlustur;

    [ObservableProperty] private int? _onerilenKoliId;
    [ObservableProperty] private string? _onerilenKoliAd;
    [ObservableProperty] private double _oneriSkoru;

    [ObservableProperty] private int? _koliProductId;
    [ObservableProperty] private string? _koliAd;
}
