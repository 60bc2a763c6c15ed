using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Print layout settings for a label; the sizes are in millimetres.
/// </summary>
public class LabelTemplate : AuditableEntity
{
    /// <summary>
    /// Şablon benzersiz kodu.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string TemplateCode { get; set; } = string.Empty;

    /// <summary>
    /// Şablon adı.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string TemplateName { get; set; } = string.Empty;

    /// <summary>
    /// Etiket tipi: Ürün, Sevkiyat, Rulo, Palet etiketi.
    /// </summary>
    public LabelType LabelType { get; set; } = LabelType.Product;

    /// <summary>
    /// Etiket genişliği (mm).
    /// </summary>
    public decimal Width { get; set; }

    /// <summary>
    /// Etiket yüksekliği (mm).
    /// </summary>
    public decimal Height { get; set; }

    /// <summary>
    /// Etiket şablon içeriği (JSON formatında serialize edilmiş tasarım).
    /// </summary>
    [MaxLength(10000)]
    public string? TemplateContent { get; set; }

    /// <summary>
    /// Lot numarası etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeLotNumber { get; set; }

    /// <summary>
    /// Son kullanma tarihi etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeExpiryDate { get; set; }

    /// <summary>
    /// Üretim tarihi etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeProductionDate { get; set; }

    /// <summary>
    /// Net ağırlık etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeNetWeight { get; set; }

    /// <summary>
    /// Besin değeri etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeNutritionInfo { get; set; }

    /// <summary>
    /// Alerjen bilgisi etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeAllergens { get; set; }

    /// <summary>
    /// Besleme maddeleri (içerik listesi) etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeIngredients { get; set; }

    /// <summary>
    /// Saklama koşulları etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeStorageConditions { get; set; }

    /// <summary>
    /// Ürün adı etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeProductName { get; set; } = true;

    /// <summary>
    /// Barkod etiket üzerinde görünsün mü?
    /// </summary>
    public bool IncludeBarcode { get; set; } = true;

    /// <summary>
    /// Açıklama/not.
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Varsayılan şablon mu?
    /// </summary>
    public bool IsDefault { get; set; }
}
