using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Purchasing
{
    /// <summary>
    /// Sessiz Teklif (Gizli Anket) — Paylaşılabilir Teklif Toplama Linki
    ///
    /// Alıcı bir tedarikçiye "bu talep için fiyat verin" demek istediğinde, sistemi
    /// kullanmadan e-posta veya telefon yerine bu link üretilir ve elle iletilir.
    /// Tedarikçi sisteme kullanıcı açmaz — link + token + otomatik giriş ile teklifini
    /// CYRIVIA'ye girer. Link sadece teklif verdiği talep için geçerlidir.
    /// </summary>
    public class QuoteRequestLink : BaseEntity
    {
        /// <summary>
        /// The link is scoped to this requisition only; Items may narrow it further to selected
        /// lines.
        /// </summary>
        public int RequisitionId { get; set; }                 // Hangi talep için

        /// <summary>Kayıtlı bir tedarikçi ise ID; manuel (dış) ise null.</summary>
        public int? SupplierId { get; set; }

        /// <summary>Kayıtlı bir tedarikçi ise, o tedarikçinin hangi kişisine ait olduğu (opsiyonel).</summary>
        public int? SupplierContactId { get; set; }

        /// <summary>Sistemde kayıtlı olmayan dış tedarikçi — manuel olarak girilen firma adı.</summary>
        public string? CompanyName { get; set; }

        /// <summary>Link sahibinin ismi (kayıtlı tedarikçinin kişisi veya dış firmanın yetkilisi).</summary>
        public string? ContactName { get; set; }

        public string? Phone { get; set; }
        public string? Email { get; set; }

        // ── Güvenlik ──
        /// <summary>Token'ın SHA-256 hash'i — token kendisi DB'ye yazılmaz.</summary>
        public string? TokenHash { get; set; }

        /// <summary>Linkin geçerlilik bitiş tarihi.</summary>
        public DateTime ExpiresAt { get; set; }

        // ── Durum ──
        /// <summary>Active / Closed / Revoked / Expired</summary>
        public string Status { get; set; } = "Active";

        /// <summary>Toplam kaç kez teklif girilebilir (varsayılan 1).</summary>
        public int MaxResponses { get; set; } = 1;

        /// <summary>Şu anki teklif sayısı (görüntülenip derlenirken)</summary>
        public int ResponseCount { get; set; }

        /// <summary>Hazırlanmış e-posta/SMS/Telefon notu (kullanıcının iletmesi için)</summary>
        public string? ShareMessage { get; set; }

        /// <summary>Bu linki oluşturan kullanıcı (Alıcı).</summary>
        public int? CreatedByUserId { get; set; }

        /// <summary>Hangi kalemleri içerdiği — Full anket ise tüm kalemler, ItemSelective ise sadece seçilmiş.</summary>
        public virtual ICollection<QuoteRequestLinkItem> Items { get; set; } = new List<QuoteRequestLinkItem>();

        /// <summary>Linke kaç kez tıklandığı / kaç kez CYRIVIA'ye dönüldüğü (takip amaçlı).</summary>
        public int AccessCount { get; set; }

        /// <summary>Son erişim zamanı.</summary>
        public DateTime? LastAccessAt { get; set; }

        /// <summary>Son erişimi hangi IP yapmıştı.</summary>
        public string? LastAccessIp { get; set; }

        public virtual PurchaseRequisition Requisition { get; set; }

        // ── Gösterim Yardımcısı ──
        /// <summary>UI'da firma/tedarikçi adını gösterir. Kayıtlı tedarikçi ise o adı, dış ise manuel girilen adı döndürür.</summary>
        [NotMapped]
        public string DisplayTarget => CompanyName ?? "(kayıtlı tedarikçi)";
    }

    /// <summary>
    /// Join row naming one requisition line that the link covers.
    /// </summary>
    public class QuoteRequestLinkItem : BaseEntity
    {
        public int LinkId { get; set; }
        public int RequisitionDetailId { get; set; }

        public virtual QuoteRequestLink Link { get; set; }
        public virtual PurchaseRequisitionDetail RequisitionDetail { get; set; }
    }
}
