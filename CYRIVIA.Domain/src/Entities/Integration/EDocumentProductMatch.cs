using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.BusinessPartners;

namespace CYRIVIA.Domain.Entities.Integration
{
    /// <summary>
    /// Tedarikçi ürün kodu <-> Sistem ürün eşleştirme
    /// e-Belge import'ında otomatik ürün eşleştirmesi için
    /// </summary>
    public class EDocumentProductMatch : BaseEntity
    {
        /// <summary>
        /// İlişkili iş ortağı (tedarikçi/müşteri)
        /// </summary>
        public int BusinessPartnerId { get; set; }
        
        /// <summary>
        /// Tedarikçinin ürün kodu
        /// </summary>
        public string SupplierProductCode { get; set; }
        
        /// <summary>
        /// Tedarikçinin ürün adı (referans)
        /// </summary>
        public string SupplierProductName { get; set; }
        
        /// <summary>
        /// Sistemdeki ürün ID (null = eşleşmemiş)
        /// </summary>
        public int? ProductId { get; set; }
        
        /// <summary>
        /// Hammadde/Mamul/Hizmet/İşçilik (null ise ProductId'den türetilir)
        /// </summary>
        public string? LineType { get; set; }
        
        /// <summary>
        /// Muhasebe hesap kodu (ör: 152.40.08)
        /// e-Defter import'ında onLineMap için kullanılır
        /// </summary>
        public string? AccountCode { get; set; }
    }
}
