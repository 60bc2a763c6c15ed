namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Besin etiketi PDF'inin verisi: ürün, içindekiler, alerjen uyarısı ve 100 g başına besin
/// değerleri (reçete bileşenlerinden türetilen tahmini değerler).
/// </summary>
public class FoodLabelData
{
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string? BomCode { get; set; }
    public string? IngredientsText { get; set; }
    public string AllergenWarning { get; set; } = "";

    public decimal? EnergyKj { get; set; }
    public decimal? EnergyKcal { get; set; }
    public decimal? Fat { get; set; }
    public decimal? SaturatedFat { get; set; }
    public decimal? Carbohydrate { get; set; }
    public decimal? Sugars { get; set; }
    public decimal? Fiber { get; set; }
    public decimal? Protein { get; set; }
    public decimal? Salt { get; set; }

    public bool NutritionAvailable { get; set; }
    public int NutritionCoverageCount { get; set; }
    public int TotalComponentCount { get; set; }
    public string PrintedAt { get; set; } = "";
}
