namespace CYRIVIA.Domain.Entities.Customer;

/// <summary>
/// Cariye eklenen belge (ör. vergi levhası): belge tipi, dosya adı ve içeriği.
/// </summary>
public class CustomerDocument : BaseEntity
{
    public int CustomerId { get; set; }
    /// <summary>Belge tipi kodu, ör. "VERGI_LEVHASI".</summary>
    public string DocumentType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public byte[] FileData { get; set; } = [];
    public string? UploadedBy { get; set; }
}
