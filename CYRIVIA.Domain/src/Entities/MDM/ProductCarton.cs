using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// A carton definition with its pallet figures; ProductId is optional, so a carton can exist
/// without a product.
/// </summary>
public class ProductCarton : AuditableEntity
{
    /// <summary>
    /// Bağlı olduğu ürün referansı.
    /// </summary>
    public int? ProductId { get; set; }

    /// <summary>
    /// Null when the carton is not tied to a product.
    /// </summary>
    public Product? Product { get; set; }

    /// <summary>
    /// Koli kodu.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string CartonCode { get; set; } = string.Empty;

    /// <summary>
    /// Koli adı.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string CartonName { get; set; } = string.Empty;

    /// <summary>
    /// Koli boy (cm).
    /// </summary>
    public decimal Length { get; set; }

    /// <summary>
    /// Koli en (cm).
    /// </summary>
    public decimal Width { get; set; }

    /// <summary>
    /// Koli yükseklik (cm).
    /// </summary>
    public decimal Height { get; set; }

    /// <summary>
    /// Boş koli ağırlığı (tare, kg).
    /// </summary>
    public decimal TareWeight { get; set; }

    /// <summary>
    /// Dolu koli maksimum ağırlığı (kg). 0 = sınırsız.
    /// </summary>
    public decimal MaxGrossWeight { get; set; }

    /// <summary>
    /// Koli içindeki varsayılan ürün adedi.
    /// </summary>
    public int DefaultQuantity { get; set; }

    /// <summary>
    /// Paletlemede katman başına koli sayısı.
    /// </summary>
    public int CartonsPerLayer { get; set; }

    /// <summary>
    /// Palet üzerinde maksimum katman sayısı.
    /// </summary>
    public int LayersPerPallet { get; set; }

    /// <summary>
    /// Palet üzerindeki maksimum toplam koli sayısı (CartonsPerLayer * LayersPerPallet).
    /// </summary>
    public int CartonsPerPallet { get; set; }

    /// <summary>
    /// ITF-14 barkod değeri.
    /// </summary>
    [MaxLength(20)]
    public string? ITF14Barcode { get; set; }

    /// <summary>
    /// Açıklama.
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }
}
