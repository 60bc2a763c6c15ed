using System;

namespace CYRIVIA.Domain.Entities.Integration
{
    /// <summary>
    /// e-Belge iletimi log kaydı (GİB ve Entegratör)
    /// </summary>
    public class EDocumentLog : BaseEntity
    {
        /// <summary>
        /// Belge türü: "EInvoice" veya "EDeliveryNote"
        /// </summary>
        public string DocumentType { get; set; }
        
        /// <summary>
        /// Belge ID
        /// </summary>
        public int DocumentId { get; set; }
        
        /// <summary>
        /// Belge UUID
        /// </summary>
        public string UUID { get; set; }
        
        /// <summary>
        /// İşlem tipi
        /// </summary>
        public EDocumentAction Action { get; set; }
        
        /// <summary>
        /// Başarılı mı
        /// </summary>
        public bool IsSuccess { get; set; }
        
        /// <summary>
        /// istek verisi (XML/JSON)
        /// </summary>
        public string? Request { get; set; }
        
        /// <summary>
        /// Çağrılan servis adresi
        /// </summary>
        public string EndpointUrl { get; set; } = string.Empty;
        /// <summary>
        /// Yanıt verisi (XML/JSON)
        /// </summary>
        public string? Response { get; set; }
        
        /// <summary>
        /// Hata mesajı
        /// </summary>
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Hata kodu
        /// </summary>
        public string? ErrorCode { get; set; }
        
        /// <summary>
        /// İşlem süresi (ms)
        /// </summary>
        public int? Duration { get; set; }
        
        /// <summary>
        /// IP adresi
        /// </summary>
        public string? IPAddress { get; set; }
        
        /// <summary>
        /// Kullanıcı agent bilgisi
        /// </summary>
        public string? UserAgent { get; set; }
    }
}
