using System;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.BusinessPartners;

namespace CYRIVIA.Domain.Entities.Integration
{
    /// <summary>
    /// e-Fatura kaydı
    /// </summary>
    public class EInvoice : BaseEntity
    {
        /// <summary>
        /// e-Fatura UUID (GİB tarafından atanıp)
        /// </summary>
        public string UUID { get; set; }
        
        /// <summary>
        /// Fatura numarası (FTR2026000000001 formatında)
        /// </summary>
        public string InvoiceNumber { get; set; }
        
        /// <summary>
        /// e-Fatura tipi
        /// </summary>
        public EInvoiceType Type { get; set; }
        
        /// <summary>
        /// Yön (Giden/Gelen)
        /// </summary>
        public EInvoiceDirection Direction { get; set; }
        
        /// <summary>
        /// İş ortağı ID
        /// </summary>
        public int? BusinessPartnerId { get; set; }
        
        /// <summary>
        /// Müşteri/Tedarikçi VKN/TCKN
        /// </summary>
        public string PartnerVKN { get; set; }
        
        /// <summary>
        /// Müşteri/Tedarikçi unvan
        /// </summary>
        public string PartnerName { get; set; }
        
        /// <summary>
        /// Fatura tarihi
        /// </summary>
        public DateTime InvoiceDate { get; set; }
        
        /// <summary>
        /// Ara toplam
        /// </summary>
        public decimal SubTotal { get; set; }
        
        /// <summary>
        /// KDV toplamı
        /// </summary>
        public decimal TaxTotal { get; set; }
        
        /// <summary>
        /// Genel toplam
        /// </summary>
        public decimal GrandTotal { get; set; }
        
        /// <summary>
        /// Para birimi
        /// </summary>
        public string CurrencyCode { get; set; } = "TRY";
        
        /// <summary>
        /// Durum
        /// </summary>
        public EInvoiceStatus Status { get; set; } = EInvoiceStatus.Draft;
        
        /// <summary>
        /// GİB'e gönderim tarihi
        /// </summary>
        public DateTime? SendDate { get; set; }
        
        /// <summary>
        /// GİB yanıt tarihi
        /// </summary>
        public DateTime? ResponseDate { get; set; }
        
        /// <summary>
        /// GİB zarf ID
        /// </summary>
        public string? GIBEnvelopeId { get; set; }
        
        /// <summary>
        /// GİB yanıt mesajı
        /// </summary>
        public string? GIBResponse { get; set; }
        
        /// <summary>
        /// GİB yanıt kodu
        /// </summary>
        public string? GIBResponseCode { get; set; }
        
        /// <summary>
        /// UBL XML içeriği (base64 encoded)
        /// </summary>
        public string? XMLContent { get; set; }
        
        /// <summary>
        /// PDF dosya yolu
        /// </summary>
        public string? PDFPath { get; set; }
        
        /// <summary>
        /// Satış faturası ID (varsa)
        /// </summary>
        public int? InvoiceId { get; set; }
        
        /// <summary>
        /// Alış faturası ID (varsa)
        /// </summary>
        public int? PurchaseInvoiceId { get; set; }
        
        /// <summary>
        /// İçe aktarım tarihi
        /// </summary>
        public DateTime? ImportedDate { get; set; }
        
        /// <summary>
        /// Notlar
        /// </summary>
        public string? Notes { get; set; }
    }
}
