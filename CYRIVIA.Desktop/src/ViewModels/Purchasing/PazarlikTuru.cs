namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Tek bir pazarlık turunu tarihçede göstermek için kullanılan DTO.
/// </summary>
/// <remarks>
/// YeniTutar null ise satıcı henüz yanıt vermemiştir ve TutarMetni
/// "(yanıt bekleniyor)" gösterir. YeniTutar değer-vermiş/null ile gelir
/// (null ≠ 0).
/// </remarks>
public sealed class PazarlikTuru
{
    public decimal OncekiTutar { get; init; }
    public decimal? YeniTutar { get; init; }
    public string Istek { get; init; }
    public string? SaticiNotu { get; init; }
    public bool Bekliyor { get; set; }
    public string TutarMetni => YeniTutar is null
        ? $"{OncekiTutar:N2} → (yanıt bekleniyor)"
        : $"{OncekiTutar:N2} → {YeniTutar.Value:N2}";
    /// <summary>
    /// Empty while no reply has come or the old amount is zero or less, which also keeps the
    /// percentage from dividing by zero. Example: 200 → 150 shows a saving of 50 and %25.
    /// </summary>
    public string KazancMetni => YeniTutar is null || OncekiTutar <= 0m
        ? ""
        : $"−{(OncekiTutar - YeniTutar.Value):N2} (%{((OncekiTutar - YeniTutar.Value) / OncekiTutar * 100m):0.#})";
    public string TurMetni { get; init; } = "";
    public string YontemMetni { get; set; } = "";
    public string TarihMetni { get; set; } = "";
}
