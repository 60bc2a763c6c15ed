using System;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.BusinessPartners;

namespace CYRIVIA.Domain.Entities.Integration
{
    /// <summary>
    /// e-İrsaliye kaydı
    /// </summary>
    public class EDeliveryNote : BaseEntity
    {
        /// <summary>
        /// e-İrsaliye UUID (GİB tarafından atanıp)
        /// </summary>
        public string UUID { get; set; }
        
        /// <summary>
        /// İrsaliye numarası (IRS2026000000001 formatında)
        /// </summary>
        public string NoteNumber { get; set; }
        
        /// <summary>
        /// İrsaliye tipi
        /// </summary>
        public EDeliveryNoteType Type { get; set; }
        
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
        /// İrsaliye tarihi
        /// </summary>
        public DateTime NoteDate { get; set; }
        
        /// <summary>
        /// Sevk adresi
        /// </summary>
        public string? DeliveryAddress { get; set; }
        
        /// <summary>
        /// Sürücü adı
        /// </summary>
        public string? DriverName { get; set; }
        
        /// <summary>
        /// Araç plakası
        /// </summary>
        public string? VehiclePlate { get; set; }
        
        /// <summary>
        /// Dorse/Römork plakası
        /// </summary>
        public string? TrailerPlate { get; set; }
        
        /// <summary>
        /// Sürücü TCKN
        /// </summary>
        public string? DriverTcNo { get; set; }
        
        /// <summary>
        /// Durum
        /// </summary>
        public EDeliveryNoteStatus Status { get; set; } = EDeliveryNoteStatus.Draft;
        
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
        /// İrsaliye ID (varsa)
        /// </summary>
        public int? DeliveryNoteId { get; set; }
        
        /// <summary>
        /// Stok transferi ID (varsa)
        /// </summary>
        public int? StockTransferId { get; set; }
        
        /// <summary>
        /// Mal kabul ID (varsa)
        /// </summary>
        public int? GoodsReceiptId { get; set; }
        
        /// <summary>
        /// İçe aktarım tarihi
        /// </summary>
        public DateTime? ImportedDate { get; set; }
        
        /// <summary>
        /// Taban notlar
        /// </summary>
        public string? Notes { get; set; }
        
        // UBL-TR Extensions (Feature 24)
        /// <summary>
        /// Sipariş referans numaraları (virgülle ayrılmış, UBL-TR cac:OrderReference)
        /// </summary>
        [NotMapped]
        public string? OrderReferenceNumbers { get; set; }
        
        /// <summary>
        /// Gönderici cadde bilgisi
        /// </summary>
        [NotMapped]
        public string? SupplierStreet { get; set; }
        
        /// <summary>
        /// Gönderici mahalle/semt
        /// </summary>
        [NotMapped]
        public string? SupplierDistrict { get; set; }
        
        /// <summary>
        /// Gönderici şehir
        /// </summary>
        [NotMapped]
        public string? SupplierCity { get; set; }
        
        /// <summary>
        /// Gönderici posta kodu
        /// </summary>
        [NotMapped]
        public string? SupplierPostalZone { get; set; }
        
        /// <summary>
        /// Gönderici vergi dairesi
        /// </summary>
        [NotMapped]
        public string? SupplierTaxOffice { get; set; }
        
        /// <summary>
        /// Alıcı cadde bilgisi
        /// </summary>
        [NotMapped]
        public string? CustomerStreet { get; set; }
        
        /// <summary>
        /// Alıcı mahalle/semt
        /// </summary>
        [NotMapped]
        public string? CustomerDistrict { get; set; }
        
        /// <summary>
        /// Alıcı şehir
        /// </summary>
        [NotMapped]
        public string? CustomerCity { get; set; }
        
        /// <summary>
        /// Alıcı posta kodu
        /// </summary>
        [NotMapped]
        public string? CustomerPostalZone { get; set; }
        
        /// <summary>
        /// Alıcı vergi dairesi
        /// </summary>
        [NotMapped]
        public string? CustomerTaxOffice { get; set; }
    }
}
