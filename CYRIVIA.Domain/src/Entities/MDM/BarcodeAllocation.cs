/*
 * Records one barcode handed out under a country code and prefix. Each record holds its sequence,
 * optional links to a product, package, brand configuration or parent allocation, and a lifecycle
 * kept as text. Kind and Status are plain strings of at most 12 characters, with allowed values
 * taken from the two constant classes at the end. A new record starts as Allocated and Reserved.
 * Each class's Hepsi array lists every one of its values.
 */
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Ürün barkodu / paket barkodu atama kaydı.
    /// </summary>
    public class BarcodeAllocation : AuditableEntity
    {
        /// <summary>Üretilen tam barkod (ör: 86925123450011)</summary>
        [Required][MaxLength(20)]
        public string Barcode { get; set; }

        /// <summary>Ülke kodu (ör: 869 = Türkiye)</summary>
        [Required][MaxLength(10)]
        public string CountryCode { get; set; } = "869";

        /// <summary>Prefix kodu (ör: 5600010)</summary>
        [Required][MaxLength(10)]
        public string PrefixCode { get; set; }

        /// <summary>O seri içindeki sıra numarası</summary>
        public int Sequence { get; set; }

        /// <summary>EAN barkod tipi</summary>
        public BarcodeType BarcodeType { get; set; } = BarcodeType.EAN13;

        /// <summary>
        /// Uygulanan indikatör digit'i. NULL olabilir.
        /// </summary>
        public short? IndicatorDigit { get; set; }

        /// <summary>BrandBarcodeConfig Id (optional)</summary>
        public int? BrandBarcodeConfigId { get; set; }

        /// <summary>
        /// All four links are nullable, so an allocation can be stored with no product, package or
        /// parent attached.
        /// </summary>
        public int? ProductId { get; set; }
        public int? PackageDefinitionId { get; set; }
        public int? ProductBarcodeId { get; set; }
        public int? ParentAllocationId { get; set; }

        public virtual BrandBarcodeConfig? BrandBarcodeConfig { get; set; }

        public virtual Product? Product { get; set; }

        /// <summary>
        /// Self-reference through ParentAllocationId, letting one allocation row point at another
        /// allocation row.
        /// </summary>
        public virtual BarcodeAllocation? ParentAllocation { get; set; }

        public PackagingLevel? PackagingLevel { get; set; }
        public BarcodePurpose? Purpose { get; set; }

        // ---------------- Ayırma/Kaydetme ömrü ----------------

        public int? ReservedByUserId { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? AssignedAt { get; set; }

        // ---------------- Köken ----------------

        /// <summary>"Allocated", "Legacy", "Foreign", "Derived" — C#: BarcodeAllocationKind.</summary>
        [Required][MaxLength(12)]
        public string Kind { get; set; } = BarcodeAllocationKind.Allocated;

        [MaxLength(30)]
        public string? Source { get; set; }

        /// <summary>"Reserved", "Assigned", "External", "Retired", "Released" — C#: BarcodeAllocationStatus.</summary>
        [Required][MaxLength(12)]
        public string Status { get; set; } = BarcodeAllocationStatus.Reserved;

        [MaxLength(300)]
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Each status constant equals its own name, and every one fits the 12-character limit on
    /// Status.
    /// </summary>
    public static class BarcodeAllocationStatus
    {
        public const string Reserved = "Reserved";
        public const string Assigned = "Assigned";
        public const string External = "External";
        public const string Retired = "Retired";
        public const string Released = "Released";
        public static readonly string[] Hepsi = { Reserved, Assigned, External, Retired, Released };
        /// <summary>
        /// SlotTutanlar is the subset Assigned, External and Retired; Reserved and Released are
        /// left out of it.
        /// </summary>
        public static readonly string[] SlotTutanlar = { Assigned, External, Retired };
    }

    /// <summary>
    /// Kind values likewise equal their names and fit the 12-character limit on Kind; the longest,
    /// Allocated, has 9 characters.
    /// </summary>
    public static class BarcodeAllocationKind
    {
        public const string Allocated = "Allocated";
        public const string Legacy = "Legacy";
        public const string Foreign = "Foreign";
        public const string Derived = "Derived";
        public static readonly string[] Hepsi = { Allocated, Legacy, Foreign, Derived };
    }
}
