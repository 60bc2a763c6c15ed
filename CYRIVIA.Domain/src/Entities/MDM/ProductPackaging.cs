/*
 * Holds one packaging level of a product: code, name, level, quantities, optional dimensions and
 * weights, and optional links to a unit, a barcode record and a carton product. NetWeight is the
 * only computed member; it is derived from GrossWeight and TareWeight on each read and never
 * stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

public class ProductPackaging : AuditableEntity
{
    /// <summary>
    /// Urun referansi.
    /// </summary>
    public int ProductId { get; set; }

    public Product? Product { get; set; }

    [Required]
    [MaxLength(50)]
    public string PackagingCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string PackagingName { get; set; } = string.Empty;

    public PackagingLevel Level { get; set; }

    public int QuantityPerParent { get; set; }

    public int TotalBaseQuantity { get; set; }

    [MaxLength(500)]
    public string? Description { get; set; }

    // Boyut ve Agirlik

    public decimal? Length { get; set; }

    public decimal? Width { get; set; }

    public decimal? Height { get; set; }

    public decimal? GrossWeight { get; set; }

    /// <summary>
    /// NetWeight subtracts this only when both weights are set, so GrossWeight 12.5 with TareWeight
    /// 0.5 gives 12.0; a null tare leaves NetWeight equal to GrossWeight, and a null gross makes it
    /// null.
    /// </summary>
    public decimal? TareWeight { get; set; }

    /// <summary>
    /// Net agirlik (brut agirlik - tare).
    /// </summary>
    [NotMapped]
    public decimal? NetWeight => GrossWeight.HasValue && TareWeight.HasValue
        ? GrossWeight.Value - TareWeight.Value
        : GrossWeight;

    /// <summary>Paketleme birimi (koli, palet...).</summary>
    public int? UnitId { get; set; }

    public Unit? Unit { get; set; }

    // Barkod

    public int? BarcodeId { get; set; }

    public ProductBarcode? Barcode { get; set; }

    // Alt paket

    public int? CartonProductId { get; set; }

    public Product? CartonProduct { get; set; }
}
