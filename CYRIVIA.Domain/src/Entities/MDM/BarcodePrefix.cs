using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Barkod prefix tanımı.
    /// </summary>
    public class BarcodePrefix : AuditableEntity
    {
        /// <summary>Firma / marka ön eki</summary>
        [Required]
        [MaxLength(10)]
        public string PrefixCode { get; set; }

        /// <summary>Ülke kodu (ör: 869=Türkiye)</summary>
        [MaxLength(10)]
        public string CountryCode { get; set; } = "869";

        /// <summary>Firma/marka açıklaması (UI'da gösterilir)</summary>
        [Required]
        [MaxLength(100)]
        public string Description { get; set; }

        /// <summary>Açıklama (not alanı)</summary>
        [MaxLength(500)]
        public string? Notes { get; set; }

        /// <summary>Navigation: Bu prefix'i kullanan marka konfigürasyonları</summary>
        public virtual ICollection<BrandBarcodeConfig> BrandBarcodeConfigs { get; set; } = new List<BrandBarcodeConfig>();

        /// <summary>
        /// Örnek barkod formatı: CountryCode + PrefixCode + "XXXXX-C"
        /// </summary>
        public string SampleBarcodeFormat => $"{CountryCode}{PrefixCode}XXXXX-C";

        /// <summary>
        /// Tam EAN prefix (ör: 8692770)
        /// </summary>
        public string FullPrefix => $"{CountryCode}{PrefixCode}";
    }
}
