namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Palet planlayıcıda seçilebilen bir koli ambalaj tanımı: koli içi adet, ölçüler, brüt ağırlık
/// ve ölçünün nereden geldiği.
/// </summary>
public sealed class KoliTanimSecenegi
{
    public int Id { get; init; }
    public string Ad { get; init; } = string.Empty;
    public string Kod { get; init; } = string.Empty;
    public bool Varsayilan { get; init; }
    public decimal? UzunlukCm { get; init; }
    public decimal? GenislikCm { get; init; }
    public decimal? YukseklikCm { get; init; }
    public decimal? BrutKg { get; init; }
    public decimal? KoliIciAdet { get; init; }
    public string? OlcuKaynagi { get; init; }

    public override string ToString() => Varsayilan ? $"{Kod} - {Ad} (varsayılan)" : $"{Kod} - {Ad}";
}
