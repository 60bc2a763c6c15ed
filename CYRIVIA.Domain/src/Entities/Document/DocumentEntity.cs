/*
 * Defines the document registry: a document card with its category, versions, tags and access
 * rows, plus reusable templates. Child rows point back through DocumentId, and documents and
 * templates share the same categories. The version, tag and access records carry only their link
 * here.
 */
namespace CYRIVIA.Domain.Entities.Document;

/// <summary>
/// Doküman kartı: numara, başlık, kategori, durum, erişim düzeyi ve güncel sürüm.
/// </summary>
public class Document : BaseEntity
{
    public string DocumentNumber { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public virtual DocumentCategory? Category { get; set; }
    public DocumentStatus Status { get; set; }
    public AccessLevel AccessLevel { get; set; }
    /// <summary>
    /// CurrentVersionNumber and CurrentVersionId are stored beside the Versions list, and nothing
    /// in this class keeps them matched to the newest version.
    /// </summary>
    public int CurrentVersionNumber { get; set; }
    public int? CurrentVersionId { get; set; }
    public virtual DocumentVersion? CurrentVersion { get; set; }
    public string? Keywords { get; set; }
    public string? ExternalReference { get; set; }
    /// <summary>
    /// SourceModule and SourceDocumentId can point at another module's record by name and id,
    /// without a navigation property.
    /// </summary>
    public string? SourceModule { get; set; }
    public int? SourceDocumentId { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public DateTime? ReviewDate { get; set; }
    public int? OwnerId { get; set; }
    /// <summary>
    /// The three collections start empty, so a new document can be given versions, tags and access
    /// rows without creating the lists first.
    /// </summary>
    public virtual ICollection<DocumentVersion> Versions { get; set; } = new List<DocumentVersion>();
    public virtual ICollection<DocumentTag> Tags { get; set; } = new List<DocumentTag>();
    public virtual ICollection<DocumentAccess> AccessList { get; set; } = new List<DocumentAccess>();
}

/// <summary>Doküman kategorisi; listeler SortOrder, sonra ada göre sıralanır.</summary>
public class DocumentCategory : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>Dokümanın bir sürümü.</summary>
public class DocumentVersion : BaseEntity
{
    public int DocumentId { get; set; }
    public virtual Document? Document { get; set; }
    public int VersionNumber { get; set; }
}

/// <summary>Dokümana bağlı etiket satırı.</summary>
public class DocumentTag : BaseEntity
{
    public int DocumentId { get; set; }
    public virtual Document? Document { get; set; }
}

/// <summary>Dokümana tanımlı erişim satırı.</summary>
public class DocumentAccess : BaseEntity
{
    public int DocumentId { get; set; }
    public virtual Document? Document { get; set; }
}

/// <summary>Doküman şablonu: kodu, adı, kategorisi ve dosyası.</summary>
public class DocumentTemplate : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public virtual DocumentCategory? Category { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? FileExtension { get; set; }
    /// <summary>
    /// FileSize is a long, so sizes above the int range fit; FileExtension is kept apart from
    /// FileName and may be null.
    /// </summary>
    public long FileSize { get; set; }
}
