/*
 * Models a quality certificate: numbering, type and status, issuer and scope, issue and expiry
 * dates, and renewal settings. It can also point to a product, a supplier, a customer and an
 * inspection order. It owns attached files through Documents and covered products through
 * CertificateProducts, and each child links back by CertificateId.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Kalite sertifikası (ürün, tedarikçi veya müşteri için): numara, kapsam, geçerlilik ve belgeleri.
/// </summary>
public class Certificate : BaseEntity
{
    public string CertificateNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public CertificateType Type { get; set; }
    public CertificateStatus Status { get; set; }
    public string? IssuingAuthority { get; set; }
    public string? AccreditationNumber { get; set; }
    public string? StandardVersion { get; set; }
    public string? Scope { get; set; }
    public string? ReferenceNumber { get; set; }
    public DateTime IssueDate { get; set; }
    /// <summary>
    /// Nullable, so a certificate with no end date can be stored.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public DateTime? LastRenewalDate { get; set; }
    public int? RenewalCount { get; set; }
    /// <summary>
    /// Stored beside ExpiryDate and not used here to derive it. A 12 here with an issue date does
    /// not fill ExpiryDate in automatically.
    /// </summary>
    public int? ValidityMonths { get; set; }
    public bool RequiresRenewal { get; set; }
    /// <summary>
    /// A plain int that is 0 unless set.
    /// </summary>
    public int RenewalReminderDays { get; set; }
    /// <summary>
    /// A single ProductId sits beside the CertificateProducts collection. The class does not keep
    /// the two in step.
    /// </summary>
    public int? ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public int? SupplierId { get; set; }
    /// <summary>
    /// Both partner navigations target BusinessPartner, and their names differ from SupplierId and
    /// CustomerId.
    /// </summary>
    public virtual BusinessPartner? SupplierCompany { get; set; }
    public int? CustomerId { get; set; }
    public virtual BusinessPartner? CustomerCompany { get; set; }
    /// <summary>
    /// A plain id with no navigation here.
    /// </summary>
    public int? InspectionOrderId { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Both collections start empty, so children can be added to a new certificate directly.
    /// </summary>
    public virtual ICollection<CertificateDocument> Documents { get; set; } = new List<CertificateDocument>();
    public virtual ICollection<CertificateProduct> CertificateProducts { get; set; } = new List<CertificateProduct>();
}

/// <summary>
/// Sertifikaya eklenmiş dosya.
/// </summary>
public class CertificateDocument : BaseEntity
{
    public int CertificateId { get; set; }
    public virtual Certificate? Certificate { get; set; }
    public string? DocumentType { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? Language { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Not defaulted, so it is DateTime.MinValue unless set.
    /// </summary>
    public DateTime UploadedAt { get; set; }
}

/// <summary>
/// Sertifikanın kapsadığı ürün.
/// </summary>
public class CertificateProduct : BaseEntity
{
    public int CertificateId { get; set; }
    public virtual Certificate? Certificate { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    /// <summary>
    /// Not defaulted, so it is DateTime.MinValue unless set.
    /// </summary>
    public DateTime AddedDate { get; set; }
    public string? Notes { get; set; }
}
