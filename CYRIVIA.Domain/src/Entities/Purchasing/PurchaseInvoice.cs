using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Purchasing;

/// <summary>
/// Satınalma Faturası (Alım Faturası)
/// </summary>
public class PurchaseInvoice : AuditableEntity
{
    /// <summary>
    /// Fatura numarası
    /// </summary>
    public string InvoiceNumber { get; set; } = null!;

    /// <summary>
    /// Tedarikçi fatura numarası
    /// </summary>
    public string? SupplierInvoiceNumber { get; set; }

    /// <summary>
    /// Fatura tarihi
    /// </summary>
    public DateTime InvoiceDate { get; set; }

    /// <summary>
    /// Vade tarihi
    /// </summary>
    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Tedarikçi
    /// </summary>
    public int SupplierId { get; set; }

    /// <summary>
    /// Tedarikçi şubesi
    /// </summary>
    public int? SupplierBranchId { get; set; }

    /// <summary>
    /// Sipariş ID
    /// </summary>
    public int? PurchaseOrderId { get; set; }

    /// <summary>
    /// Mal kabul ID
    /// </summary>
    public int? GoodsReceiptId { get; set; }

    /// <summary>
    /// Revize / mutabakat
    /// </summary>
    public decimal? DiscrepancyAmount { get; set; }
    /// <summary>
    /// These reconciliation fields are free text and plain ids; RelatedInvoiceId carries no
    /// navigation in this class.
    /// </summary>
    public string? DiscrepancyDecision { get; set; }
    public string? DiscrepancyNote { get; set; }
    public int? RelatedInvoiceId { get; set; }

    /// <summary>
    /// Para birimi ID
    /// </summary>
    public int CurrencyId { get; set; }

    /// <summary>
    /// Döviz kuru
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1;

    /// <summary>
    /// Ara toplam (KDV hariç)
    /// </summary>
    public decimal SubTotal { get; set; }

    /// <summary>
    /// İndirim tutarı
    /// </summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// KDV tutarı
    /// </summary>
    public decimal TaxAmount { get; set; }

    /// <summary>
    /// Genel toplam (KDV dahil)
    /// </summary>
    public decimal TotalAmount { get; set; }

    /// <summary>
    /// Ödenen tutar
    /// </summary>
    public decimal PaidAmount { get; set; }

    /// <summary>
    /// Kalan tutar (hesaplanan: TotalAmount - PaidAmount)
    /// </summary>
    public decimal RemainingAmount => this.TotalAmount - this.PaidAmount;

    /// <summary>
    /// Muhasebeye aktarıldı mı?
    /// </summary>
    public bool IsAccounted { get; set; }
    /// <summary>
    /// This is stored with the invoice and is not tied to IsAccounted.
    /// </summary>
    public string? CariAccountCode { get; set; }

    /// <summary>
    /// Durum
    /// </summary>
    public PurchaseInvoiceStatus Status { get; set; }

    /// <summary>
    /// Eşleşme durumu
    /// </summary>
    public InvoiceMatchingStatus MatchingStatus { get; set; }

    /// <summary>
    /// Ödeme koşulu ID
    /// </summary>
    public int? PaymentTermId { get; set; }

    /// <summary>
    /// Notlar
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Onaylayan
    /// </summary>
    public int? ApprovedById { get; set; }

    /// <summary>
    /// Onay tarihi
    /// </summary>
    public DateTime? ApprovalDate { get; set; }

    /// <summary>
    /// Fatura türü kodu
    /// </summary>
    public string? InvoiceTypeCode { get; set; } = "ALIS";

    /// <summary>
    /// E-fatura UUID (GİB)
    /// </summary>
    public string? EInvoiceUUID { get; set; }

    /// <summary>
    /// E-fatura durum kodu
    /// </summary>
    public string? EInvoiceStatus { get; set; }

    /// <summary>
    /// E-fatura için seçili (toplu gönderim)
    /// </summary>
    [NotMapped]
    public bool IsSelectedForEInvoice { get; set; }

    /// <summary>
    /// This is not persisted; it is filled at query time for display.
    /// </summary>
    [NotMapped]
    public int? VoucherId { get; set; }

    [NotMapped]
    public string? VoucherNumber { get; set; }

    /// <summary>
    /// VoucherId is not mapped, so this is false unless the caller fills VoucherId after loading. A
    /// freshly loaded invoice always reports no voucher.
    /// </summary>
    public bool HasVoucher => this.VoucherId != null;

    /// <summary>
    /// Muhasebeye aktarılabilir mi? Taslak ve iptal olmayan, henüz aktarılmamış faturalar.
    /// </summary>
    public bool CanPostToAccounting => this.Status != PurchaseInvoiceStatus.Draft && this.Status != PurchaseInvoiceStatus.Cancelled && !this.IsAccounted;

    // Navigation
    public virtual BusinessPartner Supplier { get; set; } = null!;
    /// <summary>
    /// The order and receipt links are optional, so an invoice can exist without either.
    /// </summary>
    public virtual PurchaseOrder? PurchaseOrder { get; set; }
    public virtual GoodsReceipt? GoodsReceipt { get; set; }
    public virtual Currency Currency { get; set; } = null!;
    public virtual PaymentTerm? PaymentTerm { get; set; }
    public virtual ICollection<PurchaseInvoiceDetail> Details { get; set; } = new List<PurchaseInvoiceDetail>();
    /// <summary>
    /// PaidAmount is a stored field and is not summed from these payments here, so the two can
    /// differ unless other code keeps them in step. RemainingAmount uses PaidAmount, not Payments.
    /// </summary>
    public virtual ICollection<PurchaseInvoicePayment> Payments { get; set; } = new List<PurchaseInvoicePayment>();
}

/// <summary>
/// Satınalma Faturası Detay
/// </summary>
public class PurchaseInvoiceDetail : BaseEntity
{
    /// <summary>
    /// Fatura ID
    /// </summary>
    public int InvoiceId { get; set; }

    /// <summary>
    /// Satır numarası
    /// </summary>
    public int LineNumber { get; set; }

    /// <summary>
    /// Siparış detayı ID
    /// </summary>
    public int? OrderDetailId { get; set; }

    /// <summary>
    /// Mal kabul detayı ID
    /// </summary>
    public int? ReceiptDetailId { get; set; }

    /// <summary>
    /// Ürün ID
    /// </summary>
    public int? ProductId { get; set; }

    /// <summary>
    /// Satır tipi: Product=ŞirketÜrün, Service=Hizmet, Other=Diğer
    /// </summary>
    public string? LineType { get; set; }

    /// <summary>
    /// Hesap kodu
    /// </summary>
    public string? AccountCode { get; set; }

    /// <summary>
    /// Açıklama
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Miktar
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>
    /// Birim ID
    /// </summary>
    public int UnitId { get; set; }

    /// <summary>
    /// Birim fiyat
    /// </summary>
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// İndirim yüzdesi
    /// </summary>
    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// İndirim tutarı
    /// </summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// KDV ID
    /// </summary>
    public int? TaxId { get; set; }

    /// <summary>
    /// KDV tutarı
    /// </summary>
    public decimal TaxAmount { get; set; }

    /// <summary>
    /// Satır toplam
    /// </summary>
    public decimal LineTotal { get; set; }

    /// <summary>
    /// Eşleşen miktar
    /// </summary>
    public decimal MatchedQuantity { get; set; }

    /// <summary>
    /// Koli miktarı
    /// </summary>
    public decimal? CaseQuantity { get; set; }

    /// <summary>
    /// Koli içi adet
    /// </summary>
    public int? UnitsPerCase { get; set; }

    /// <summary>
    /// Paket tanımı ID
    /// </summary>
    public int? PackageDefinitionId { get; set; }

    // Navigation
    public virtual PurchaseInvoice Invoice { get; set; } = null!;
    /// <summary>
    /// Each invoice line can point to a purchase order line, a receipt line, both or neither;
    /// MatchedQuantity is stored independently of these links.
    /// </summary>
    public virtual PurchaseOrderDetail? OrderDetail { get; set; }
    public virtual GoodsReceiptDetail? ReceiptDetail { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Unit Unit { get; set; } = null!;
    /// <summary>
    /// A null Tax is allowed, while TaxAmount is still a required decimal and defaults to 0.
    /// </summary>
    public virtual Tax? Tax { get; set; }
}

/// <summary>
/// Satınalma Faturası Ödeme
/// </summary>
public class PurchaseInvoicePayment : BaseEntity
{
    /// <summary>
    /// Fatura ID
    /// </summary>
    public int InvoiceId { get; set; }

    /// <summary>
    /// Ödeme tarihi
    /// </summary>
    public DateTime PaymentDate { get; set; }

    /// <summary>
    /// Ödeme yöntemi
    /// </summary>
    public string PaymentMethod { get; set; } = "BANK_TRANSFER";

    /// <summary>
    /// Ödeme referansı
    /// </summary>
    public string? PaymentReference { get; set; }

    /// <summary>
    /// Tutar
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Ödeme yeri (hesap/kasa ID)
    /// </summary>
    public int? BankAccountId { get; set; }

    /// <summary>
    /// Notlar
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual PurchaseInvoice Invoice { get; set; } = null!;
}

/// <summary>
/// The attachment stores the full file bytes inline in FileData, plus an optional thumbnail.
/// FileSize is a separate field and is not derived from FileData.
/// </summary>
public class PurchaseInvoiceAttachment : BaseEntity
{
    public int InvoiceId { get; set; }
    public virtual PurchaseInvoice Invoice { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public string? ContentType { get; set; }
    public int FileSize { get; set; }
    public byte[] FileData { get; set; } = null!;
    public byte[]? ThumbnailData { get; set; }
    public string? Note { get; set; }
}
