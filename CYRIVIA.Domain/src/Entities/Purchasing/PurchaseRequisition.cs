using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Purchasing;

/// <summary>
/// Satınalma Talebi (PR)
/// Departmanlar tarafından oluşturulan satınalma sürecinin ilk aşaması.
/// Malzemenin ne zaman ve hangi departman tarafından istendiğini tutar;
/// onaylanan talep Satınalma Siparişine (PO) dönüştürülür.
/// </summary>
public class PurchaseRequisition : AuditableEntity
{
    /// <summary>
    /// Talep numarası
    /// </summary>
    public string RequisitionNumber { get; set; } = null!;

    /// <summary>
    /// Talep tarihi
    /// </summary>
    public DateTime RequisitionDate { get; set; }

    /// <summary>
    /// Talep eden personel
    /// </summary>
    public int RequestedById { get; set; }

    /// <summary>
    /// Departman
    /// </summary>
    public int DepartmentId { get; set; }

    /// <summary>
    /// İhtiyaç tarihi
    /// </summary>
    public DateTime RequiredDate { get; set; }

    /// <summary>
    /// Aciliyet durumu
    /// </summary>
    public RequisitionPriority Priority { get; set; } = RequisitionPriority.Normal;

    /// <summary>
    /// Talep durumu
    /// </summary>
    public RequisitionStatus Status { get; set; }

    /// <summary>
    /// Talep amacı/açıklama
    /// </summary>
    public string? Purpose { get; set; }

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
    /// Red gerekçesi
    /// </summary>
    public string? RejectionReason { get; set; }

    /// <summary>
    /// PO'ya dönüştürüldü mü?
    /// </summary>
    public int? ConvertedToOrderId { get; set; }

    /// <summary>
    /// Talep eden kişinin görüntülenen adı
    /// </summary>
    [NotMapped]
    public string? RequestedByName { get; set; }

    /// <summary>
    /// Departmanın görüntülenen adı
    /// </summary>
    [NotMapped]
    public string? DepartmentDisplay { get; set; }

    // Navigation
    public virtual Department Department { get; set; } = null!;
    /// <summary>
    /// This is the line collection; each line keeps its own supplier candidates, and
    /// PreferredSupplierId is separate from those candidates.
    /// </summary>
    public virtual ICollection<PurchaseRequisitionDetail> Details { get; set; } = new List<PurchaseRequisitionDetail>();
}

/// <summary>
/// Satınalma Talebi Detay (PR)
/// </summary>
public class PurchaseRequisitionDetail : BaseEntity
{
    /// <summary>
    /// Talep ID
    /// </summary>
    public int RequisitionId { get; set; }

    /// <summary>
    /// Satır numarası
    /// </summary>
    public int LineNumber { get; set; }

    /// <summary>
    /// Ürün ID (ERP catalog'unda mevcut olan ürünler için)
    /// </summary>
    public int? ProductId { get; set; }

    /// <summary>
    /// Kalem adı / hizmet adı (PR açıldığında henüz catalog'a eklenmemiş ürünler için).
    /// </summary>
    public string? ItemName { get; set; }

    /// <summary>
    /// Kalem/stok kodu.
    /// </summary>
    public string? ItemCode { get; set; }

    /// <summary>
    /// Marka / üretici (ör. Dell, Bosch).
    /// </summary>
    public string? Brand { get; set; }

    /// <summary>
    /// Model / SKU / spesifik versiyon metni.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Tedarikçiye iletilecek satınalma notları.
    /// </summary>
    public string? PurchaseNotes { get; set; }

    /// <summary>
    /// Ürün / teknik doküman bağlantısı — PDF, vendor spec sayfası, sertifika linki.
    /// </summary>
    public string? ProductUrl { get; set; }

    /// <summary>
    /// Ürün önizleme görsel URL'si.
    /// </summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Talep edilen miktar
    /// </summary>
    public decimal RequestedQuantity { get; set; }

    /// <summary>
    /// Birim
    /// </summary>
    public int UnitId { get; set; }

    /// <summary>
    /// Tahmini birim fiyat (takipi ve bütçe hesaplaması için; server CalculateTotals tarafından total'e basılır)
    /// </summary>
    public decimal? EstimatedUnitPrice { get; set; }

    /// <summary>
    /// Toplam tahmini tutar (RequestedQuantity × EstimatedUnitPrice). Manuel girilebilir
    /// ya da CalculateTotals tarafından serverda basılır — form input'u authority değil.
    /// </summary>
    public decimal? EstimatedTotal { get; set; }

    /// <summary>
    /// Tercih edilen tedarikçi
    /// </summary>
    public int? PreferredSupplierId { get; set; }

    /// <summary>
    /// Spesifikasyon
    /// </summary>
    public string? Specifications { get; set; }

    /// <summary>
    /// Notlar
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// PO satırına dönüştürüldü mü?
    /// </summary>
    public int? ConvertedToOrderDetailId { get; set; }

    /// <summary>
    /// Gösterim adı: stok adı veya serbest kalem adı.
    /// </summary>
    [NotMapped]
    public string DisplayName => this.Product?.ProductName ?? this.ItemName ?? "";

    /// <summary>
    /// Birden fazla tedarikçi adayının tek satırlık özeti (tooltip).
    /// En fazla 2 isim gösterilip gerisi "+n" olarak ekleniyor.
    /// </summary>
    [NotMapped]
    public string SupplierCandidatesSummary
    {
        // This is built on every read from the loaded SupplierCandidates collection. If the
        // candidates are not loaded, it sees an empty list and returns "".
        get
        {
            // Preferred candidates sort first, then by SortOrder, and a preferred one gets a star
            // prefix. The Where strips that prefix before testing, so a preferred candidate with
            // no catalog or manual company name is dropped rather than shown as a bare star.
            var names = this.SupplierCandidates
                .OrderByDescending(c => c.IsPreferred)
                .ThenBy(c => c.SortOrder)
                .Select(c => (c.IsPreferred ? "★ " : "") + c.DisplayCompany)
                .Where(s => !string.IsNullOrWhiteSpace(s.TrimStart('★', ' ')))
                .ToList();
            // If there are no candidates, or none with a usable name, this returns an empty
            // string, not null.
            if (names.Count == 0) return "";
            // Only the first two names are shown and the rest are counted. For example, four named
            // candidates give "A · B +2".
            if (names.Count > 2) return string.Join(" · ", names.Take(2)) + $" +{names.Count - 2}";
            return string.Join(" · ", names);
        }
    }

    /// <summary>Tedarikçi adayı tanımlı mı?</summary>
    [NotMapped]
    public bool HasSupplierCandidates => this.SupplierCandidates.Count > 0;

    /// <summary>Ürün URL'si girilmiş mi?</summary>
    [NotMapped]
    public bool HasProductUrl => !string.IsNullOrWhiteSpace(this.ProductUrl);

    // Navigation
    public virtual PurchaseRequisition Requisition { get; set; } = null!;
    /// <summary>
    /// DisplayName falls back to ItemName only when Product is not loaded or is null, so a line
    /// with a ProductId but no loaded Product shows ItemName or "".
    /// </summary>
    public virtual Product? Product { get; set; }
    public virtual Unit Unit { get; set; } = null!;
    public virtual BusinessPartner? PreferredSupplier { get; set; }
    public virtual PurchaseOrderDetail? ConvertedToOrderDetail { get; set; }

    /// <summary>
    /// Satır bazlı çoklu tedarikçi seçimi. Preferred tedarikçiye ek alternatifleri.
    /// Depo / SM en uygun seçimi yapabilir.
    /// </summary>
    public virtual ICollection<RequisitionLineSupplierCandidate> SupplierCandidates { get; set; } = new List<RequisitionLineSupplierCandidate>();
}

/// <summary>
/// Satınalma Talebi — satır bazlı çoklu tedarikçi seçimi.
///
/// <para>
/// Her talep kalemi için birden fazla (2-3) tedarikçi aday olarak eklenebilir.
/// Depo / SATINALMA personeli en uygun olanı kendi değerlendirmesi ile seçer.
/// Preferred tedarikçi (Detail.PreferredSupplier) genelde ilk tercih olur.
/// </para>
/// </summary>
public class RequisitionLineSupplierCandidate : BaseEntity
{
    /// <summary>
    /// A candidate may have SupplierId null and only CompanyName filled. DisplayCompany prefers the
    /// catalog supplier's name and uses CompanyName only when Supplier is null or not loaded.
    /// </summary>
    public int RequisitionDetailId { get; set; }

    /// <summary>Katalogdaki tedarikçi (NULL = manuel giriş)</summary>
    public int? SupplierId { get; set; }

    /// <summary>
    /// Tedarikçide iletişime geçilecek kişi.
    /// </summary>
    public int? SupplierContactId { get; set; }

    public string? CompanyName { get; set; }
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Note { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// More than one candidate may be flagged preferred; the summary sorts all of them first and
    /// stars each one.
    /// </summary>
    public bool IsPreferred { get; set; }

    /// <summary>Gösterilecek firma adı (katalog veya manuel)</summary>
    [NotMapped]
    public string DisplayCompany => this.Supplier?.CompanyName ?? CompanyName ?? "";

    // Navigation
    public virtual PurchaseRequisitionDetail RequisitionDetail { get; set; } = null!;
    public virtual BusinessPartner? Supplier { get; set; }
    public virtual CYRIVIA.Domain.Entities.Supplier.SupplierContact? SupplierContact { get; set; }
}
