using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Nutrition values per ServingSize of ServingUnit, 100 g by default; a null field means the value
/// is not given, which is not the same as zero.
/// </summary>
public class ProductNutrition : AuditableEntity
{
    /// <summary>Bagli urun referansi</summary>
    public int ProductId { get; set; }

    /// <summary>Navigation: besin degerinin baglanti oldugu urun</summary>
    public virtual Product? Product { get; set; }

    /// <summary>Referans porsiyon miktari (ornek: 100g, 30ml)</summary>
    public decimal ServingSize { get; set; } = 100;

    /// <summary>Porsiyon birimi (ornek: g, ml, adet)</summary>
    public string ServingUnit { get; set; } = "g";

    /// <summary>Enerji (kcal)</summary>
    public decimal? EnergyKcal { get; set; }

    /// <summary>Enerji (kJ)</summary>
    public decimal? EnergyKj { get; set; }

    /// <summary>Toplam yag (g)</summary>
    public decimal? TotalFat { get; set; }

    /// <summary>Doymus yag (g)</summary>
    public decimal? SaturatedFat { get; set; }

    /// <summary>Trans yag (g)</summary>
    public decimal? TransFat { get; set; }

    /// <summary>Tekli doymamis yag (g)</summary>
    public decimal? MonounsaturatedFat { get; set; }

    /// <summary>Coklu doymamis yag (g)</summary>
    public decimal? PolyunsaturatedFat { get; set; }

    /// <summary>Toplam karbonhidrat (g)</summary>
    public decimal? TotalCarbohydrate { get; set; }

    /// <summary>Saf sekerler (g)</summary>
    public decimal? Sugars { get; set; }

    /// <summary>Lif (g)</summary>
    public decimal? Fiber { get; set; }

    /// <summary>Protein (g)</summary>
    public decimal? Protein { get; set; }

    /// <summary>Tuz (g)</summary>
    public decimal? Salt { get; set; }

    /// <summary>Sodyum (mg)</summary>
    public decimal? Sodium { get; set; }

    /// <summary>Kalsiyum (mg)</summary>
    public decimal? Calcium { get; set; }

    /// <summary>Demir (mg)</summary>
    public decimal? Iron { get; set; }

    /// <summary>Potasyum (mg)</summary>
    public decimal? Potassium { get; set; }

    /// <summary>A vitamini (ug)</summary>
    public decimal? VitaminA { get; set; }

    /// <summary>C vitamini (mg)</summary>
    public decimal? VitaminC { get; set; }

    /// <summary>D vitamini (ug)</summary>
    public decimal? VitaminD { get; set; }

    /// <summary>E vitamini (mg)</summary>
    public decimal? VitaminE { get; set; }

    /// <summary>B1 vitamini (mg)</summary>
    public decimal? VitaminB1 { get; set; }

    /// <summary>B2 vitamini (mg)</summary>
    public decimal? VitaminB2 { get; set; }

    /// <summary>Folik asit (ug)</summary>
    public decimal? FolicAcid { get; set; }

    /// <summary>Kolesterol (mg)</summary>
    public decimal? Cholesterol { get; set; }

    /// <summary>Alkol (g)</summary>
    public decimal? Alcohol { get; set; }

    /// <summary>Onay tarihi</summary>
    public DateTime? ApprovedDate { get; set; }

    /// <summary>Onaylayan</summary>
    public string? ApprovedBy { get; set; }

    /// <summary>Notlar</summary>
    public string? Notes { get; set; }
}
