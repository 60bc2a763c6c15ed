namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk alanına taşıma sonucu. Basarili=false ise Hata doludur; Atlandi: işlem yapılmadı ama
/// hata da değil (ör. depoda sevk alanı yok), nedeni Uyari'dadır.
/// </summary>
public sealed class TasimaSonucu
{
    public bool Basarili { get; init; }
    /// <summary>Mal gerçekten taşındı mı.</summary>
    public bool Tasindi { get; init; }
    public string? Hata { get; init; }
    public string? Uyari { get; init; }
    /// <summary>Malın bulunduğu sevk lokasyonunun kodu (taşındıysa ya da zaten oradaysa).</summary>
    public string? SevkLokasyonKodu { get; init; }

    public static TasimaSonucu Basarisiz(string hata) => new() { Basarili = false, Hata = hata };

    public static TasimaSonucu Atlandi(string uyari) => new() { Basarili = true, Tasindi = false, Uyari = uyari };
}
