using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// A barcode for a product, package or conversion; OwnerKind says which one it belongs to.
/// </summary>
public class ProductBarcode : AuditableEntity
{
    /// <summary>
    /// Bagli oldugu urun.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Barkodun bagli oldugu urun navigation.
    /// </summary>
    public Product? Product { get; set; }

    /// <summary>
    /// Eski API uyumli barkod degeri (tek string).
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string Barcode { get; set; } = string.Empty;

    /// <summary>
    /// Barkodun aciklamasi (ornegin "500g bobin için GTIN").
    /// </summary>
    [MaxLength(200)]
    public string? Description { get; set; }

    /// <summary>
    /// Eski API uyumlulugu: paket seviyesi.
    /// </summary>
    public BarcodeType BarcodeType { get; set; } = BarcodeType.EAN13;

    /// <summary>
    /// The packaging level this barcode belongs to; it defaults to a single piece.
    /// </summary>
    public PackagingLevel PackagingLevel { get; set; } = PackagingLevel.Piece;

    /// <summary>
    /// The number of base units inside the scanned package; it defaults to 1.
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// The older primary flag, kept in sync with IsPrimaryForPackage.
    /// </summary>
    public bool IsPrimary { get; set; }

    // YENİ ALANLAR

    /// <summary>
    /// GTIN-13 numarası (ISO/IEC 5989). 13 haneli statik numara.
    /// </summary>
    [MaxLength(20)]
    public string? GTIN { get; set; }

    /// <summary>
    /// Parti/Lot numarası, MADDE 12.3.2.
    /// MRP (üretim parti) zorunlu alan.
    /// </summary>
    [MaxLength(20)]
    public string? BatchLot { get; set; }

    /// <summary>
    /// Son kullanma tarihi (opsiyonel).
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Parti + Seri numarası (opsiyonel, MRP/HACCP izlenebilirlik).
    /// </summary>
    [MaxLength(20)]
    public string? SerialNumber { get; set; }

    // PACKAGE DEFINITION ARASI (Barkod → Belirli Paket Tanımı)

    /// <summary>
    /// Bu barkod belirli bir PackageDefinition'a mi (örn. tam masterkarton)
    /// ait? NULL ise barkod belirli bir paket tanimina bagli degildir.
    /// </summary>
    public int? PackageDefinitionId { get; set; }

    /// <summary>navigation - bagli PackageDefinition (master carton, karton vs.).</summary>
    public ProductPackageDefinition? PackageDefinition { get; set; }

    /// <summary>
    /// Bu barkodun temsil ettigi paketin tuketim birimi (Ad/KG/USD...).
    /// NULL preserve; set edilirse Product.BaseUnit yerine bu unit baz alinir.
    /// </summary>
    public int? UnitId { get; set; }

    /// <summary>navigation - bagli tuketim birimi (References-only).</summary>
    public Unit? Unit { get; set; }

    /// <summary>
    /// PackageDefinition.ContentQuantity snapshot.
    /// </summary>
    public decimal? BaseQuantity { get; set; }

    /// <summary>
    /// Bu barkodun ne tür bir sahibine (Product / PackageDefinition /
    /// UnitConversion) ait olduğunu açıkça belirtir. Kullanılmayan
    /// sahiplerin FK'sına null dönmek yerine her zaman buna gönderilerek
    /// veri bütünlüğü garanti edilir.
    ///
    /// Default = Manuel (0), eski kayıtlar yine Manuel sahipliği taşır.
    /// </summary>
    public BarcodeOwnerKind OwnerKind { get; set; } = BarcodeOwnerKind.Manuel;

    /// <summary>
    /// Bu barkod, farklı olabilir düzeyinde olan paket tipinde
    /// "varsayılan" (ana kullanım) mı? Bir pakette yalnızca 1 true olabilir
    /// (validation seviyesinde). IsPrimary ise alan eski konuma da sync alır.
    ///
    /// Örn: Bir kolide hem koli barkodu (IsPrimaryForPackage=true) hem
    /// paket-içi GTIN14 (false) aynı anda olabilir.
    /// </summary>
    public bool IsPrimaryForPackage { get; set; }
}
