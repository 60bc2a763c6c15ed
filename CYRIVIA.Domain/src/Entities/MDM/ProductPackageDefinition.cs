using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Rekursif paketleme tanimi (matryoska paket yapisi).
/// JSON sparse alanlar FK'lara cikarildi - hem performans hem tipler.
/// Width/Height nvarchar'dan decimal'a.
/// </summary>
public class ProductPackageDefinition : BaseEntity
{
    /// <summary>
    /// The owning product; no navigation to it is declared here.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Code and name are required and capped at 50 and 150 characters.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string PackageCode { get; set; } = string.Empty;

    /// <summary>
    /// Display name, used by DisplayName.
    /// </summary>
    [Required]
    [MaxLength(150)]
    public string PackageName { get; set; } = string.Empty;

    /// <summary>
    /// The unit that names the package type, such as a box or a carton.
    /// </summary>
    public int PackageTypeUnitId { get; set; }

    /// <summary>Ana tanim mi? Bir urun icin sadece 1 adet PackageDefinition default true olabilir.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Null at the top level; a non-null value nests this package inside its parent.
    /// </summary>
    public int? ParentPackageDefinitionId { get; set; }

    /// <summary>
    /// ContentQuantity counts children per package, while TotalBaseQuantity counts base units; for
    /// example 4 packs of 6 gives 24.
    /// </summary>
    public decimal ContentQuantity { get; set; }

    /// <summary>
    /// Shown in DisplayName with up to three decimal places.
    /// </summary>
    public decimal TotalBaseQuantity { get; set; }

    /// <summary>Ambalaj malzemesi urun (koli, balon, etiket...).</summary>
    public int? PackagingMaterialProductId { get; set; }

    /// <summary>Tedarikci.</summary>
    public int? SupplierId { get; set; }

    /// <summary>
    /// A single barcode string capped at 20 characters, separate from the ProductBarcode rows.
    /// </summary>
    [MaxLength(20)]
    public string? Barcode { get; set; }

    /// <summary>Brut agirlik [kg] (decimal - raw string DEGIL).</summary>
    public decimal? GrossWeight { get; set; }

    /// <summary>
    /// Tare weight in kilograms, nullable like GrossWeight.
    /// </summary>
    public decimal? TareWeight { get; set; }

    /// <summary>Hacim/uzunluk [cm] (decimal - sayi olmayan metin silindi).</summary>
    public decimal? Length { get; set; }

    /// <summary>
    /// Width and height are in centimetres, like Length.
    /// </summary>
    public decimal? Width { get; set; }

    /// <summary>
    /// Null when unknown; load planning needs all three dimensions.
    /// </summary>
    public decimal? Height { get; set; }

    // ----- Legacy ResultLinkType + UseOwnBarcode (korundu) -----

    public int? ResultProductId { get; set; }

    /// <summary>
    /// The kind of link to ResultProductId.
    /// </summary>
    public ResultLinkType ResultLinkType { get; set; }

    /// <summary>
    /// Whether the package uses its own barcode.
    /// </summary>
    public bool UseOwnBarcode { get; set; }

    /// <summary>
    /// MaterialQuantity and ResultQuantity default to 1, giving a 1:1 ratio.
    /// </summary>
    public decimal MaterialQuantity { get; set; } = 1;

    /// <summary>
    /// Result side of the quantity ratio.
    /// </summary>
    public decimal ResultQuantity { get; set; } = 1;

    /// <summary>
    /// Optional description, capped at 500 characters.
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    // Navigation
    public virtual Product? Product { get; set; }
    /// <summary>
    /// Navigations; each is null unless it is loaded.
    /// </summary>
    public virtual Unit? PackageTypeUnit { get; set; }
    /// <summary>
    /// Following ParentPackageDefinition walks up the nesting chain.
    /// </summary>
    public virtual ProductPackageDefinition? ParentPackageDefinition { get; set; }
    /// <summary>
    /// The material product used for packing, such as the carton.
    /// </summary>
    public virtual Product? PackagingMaterialProduct { get; set; }
    /// <summary>
    /// Navigation for SupplierId.
    /// </summary>
    public virtual BusinessPartner? Supplier { get; set; }
    /// <summary>
    /// Navigation for ResultProductId.
    /// </summary>
    public virtual Product? ResultProduct { get; set; }

    /// <summary>
    /// For example "Koli (×24)".
    /// </summary>
    [NotMapped]
    public string DisplayName => $"{PackageName} (×{TotalBaseQuantity:0.###})";
}
