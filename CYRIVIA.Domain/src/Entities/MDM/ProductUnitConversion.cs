using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Ürün için birim dönüşüm ilişkisi.
/// Örnek: 1 Kutu = 6 Adet, 1 Adet = 0.5 Kg
/// </summary>
public class ProductUnitConversion : BaseEntity
{
    /// <summary>
    /// Hangi üründen dönüştürülüyor.
    /// </summary>
    public int ProductId { get; set; }
    /// <summary>
    /// The navigations are declared with null!, so they are only filled when loaded.
    /// </summary>
    public Product Product { get; set; } = null!;

    /// <summary>
    /// Kaynak birim (ör. Kutu).
    /// </summary>
    public int FromUnitId { get; set; }
    /// <summary>
    /// The source unit of the conversion.
    /// </summary>
    public Unit FromUnit { get; set; } = null!;

    /// <summary>
    /// Hedef birim (ör. Adet — genelde ürünün BaseUnit'i).
    /// </summary>
    public int ToUnitId { get; set; }
    /// <summary>
    /// Quantity in ToUnit = quantity in FromUnit × ConversionFactor; for example 3 boxes × 6 = 18
    /// pieces.
    /// </summary>
    public Unit ToUnit { get; set; } = null!;

    /// <summary>
    /// Dönüşüm miktarı: 1 FromUnit = ConversionFactor kadar ToUnit.
    /// Örn: 1 Kutu = 6 Adet → ConversionFactor = 6
    /// </summary>
    public decimal ConversionFactor { get; set; }

    /// <summary>
    /// Açıklama (ör. "1 Kutu = 6 Adet").
    /// </summary>
    [MaxLength(200)]
    public string? Description { get; set; }

    /// <summary>
    /// İsteğe bağlı: Bu dönüşüm bir PackageDefinition'a ait mi?
    /// Örn: "Karton 500g" paketi 24 adet (Karton tanımında tanımlanır).
    /// </summary>
    public int? PackageDefinitionId { get; set; }
    /// <summary>
    /// Null means the conversion applies at product level.
    /// </summary>
    public ProductPackageDefinition? PackageDefinition { get; set; }
}
