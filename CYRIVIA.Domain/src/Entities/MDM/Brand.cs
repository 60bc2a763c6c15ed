using System.Collections.Generic;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Marka/Firma bilgisi.
    /// GS1'de Brand, Prefix'in sahibidir.
    /// Bir markanin birden fazla barkod serisi olabilir:
    /// - Urun barkodlari
    /// - Palet barkodlari
    /// - Lokasyon barkodlari
    /// - Numune barkodlari
    /// </summary>
    public class Brand : BaseEntity
    {
        /// <summary>
        /// Marka kodu - Unique
        /// </summary>
        public string? BrandCode { get; set; }
        
        /// <summary>
        /// Marka adi
        /// </summary>
        public string? BrandName { get; set; }
        
        /// <summary>
        /// Segment (Premium, Mass, Private Label)
        /// </summary>
        public Enums.BrandSegment? Segment { get; set; }
        
        /// <summary>
        /// Fiyat konumlandirmasi
        /// </summary>
        public string? PricePosition { get; set; }
        
        /// <summary>
        /// Logo URL
        /// </summary>
        public string? LogoUrl { get; set; }
        
        // Navigation
        public virtual ICollection<Product> Products { get; set; } = new List<Product>();
        
        /// <summary>
        /// Bu firmaya ait barkod konfigurasyonlari
        /// </summary>
        public virtual ICollection<BrandBarcodeConfig> BarcodeConfigs { get; set; } = new List<BrandBarcodeConfig>();
    }
}
