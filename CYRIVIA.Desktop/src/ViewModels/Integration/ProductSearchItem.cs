using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
public class ProductSearchItem
{
    public int Id { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? GTIN { get; set; }
    public int BaseUnitId { get; set; }
    public decimal? ListPrice { get; set; }

    /// <summary>Öneri skoru (0-1).</summary>
    public double Score { get; set; }

    /// <summary>True ise "aday"; değilse skor tahmini (≈) olarak gösterilir.</summary>
    public bool IsCandidate { get; set; }

    /// <summary>
    /// !(Score &gt; 0) blanks zero, negative and NaN scores alike; a score of 0.85 shows as "%85",
    /// or "≈%85" when not a candidate.
    /// </summary>
    public string ScoreText => !(Score > 0) ? ""
        : IsCandidate ? $"%{Score * 100:N0}"   // eşleşme listesinde % doğrudan
        : $"≈%{Score * 100:N0}";              // aday olmayanlarda tahmini

    /// <summary>
    /// A zero price shows the dash, same as a missing one.
    /// </summary>
    public string PriceText => ListPrice.HasValue && ListPrice.Value != 0
        ? $"{ListPrice.Value:N2} ₺" : "—";

    public string? MasterProductName { get; set; }

    /// <summary>Sütun için: yalnızca MasterProductName. Boşsa "-" gösterilir.</summary>
    public string GroupDisplay => !string.IsNullOrWhiteSpace(MasterProductName) ? MasterProductName! : "-";
}
