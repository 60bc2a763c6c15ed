using CYRIVIA.Domain.Entities.Maintenance;

namespace CYRIVIA.Domain.Entities.Logistics
{
    /// <summary>
    /// Every field except the three flags is nullable, and the flags default to false.
    /// </summary>
    public class Vehicle : BaseEntity
    {
        public string? PlateNumber { get; set; }
        public bool IsTemplate { get; set; } // Şablon araç mı (plaka henüz belli değil)
        public string? TrailerPlate { get; set; }
        /// <summary>
        /// Tır, Kamyon, Kamyonet, TIR+Kırkayak
        /// </summary>
        public string? VehicleType { get; set; }
        /// <summary>
        /// The unit is not fixed here; CapacityPallets and CapacityKg hold the unit-specific
        /// figures.
        /// </summary>
        public decimal? Capacity { get; set; } // Tonnage or Volume
        
        /// <summary>Kapasite (Palet)</summary>
        public int? CapacityPallets { get; set; }
        /// <summary>Kapasite (Kg)</summary>
        public decimal? CapacityKg { get; set; }
        
        /// <summary>Soğutmalı mı?</summary>
        public bool IsRefrigerated { get; set; }
        
        /// <summary>Taşeron araç mı?</summary>
        public bool IsExternal { get; set; }
        
        public string? Notes { get; set; }
    }
}
