namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Kontrol emrine veya detay parametresine eklenmis uygunsuzluk/kalite kaniti fotografi.
/// Tam boyutlu gorsel ve opsiyonel kucuk onizleme ayri alanlarda tutulur.
/// </summary>
public class InspectionPhoto
{
    public int Id { get; set; }
    public string PhotoKind { get; set; } = "";
    public int InspectionOrderId { get; set; }
    /// <summary>
    /// Null means the photo belongs to the whole order rather than to one detail line.
    /// </summary>
    public int? InspectionOrderDetailId { get; set; }

    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    /// <summary>
    /// FileSize and ThumbSize are stored values and are not recalculated from the byte arrays.
    /// </summary>
    public int FileSize { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>
    /// The image bytes are stored in the row itself; both byte arrays are nullable so the data can
    /// be cleared while the metadata row stays.
    /// </summary>
    public byte[]? ImageData { get; set; }
    public byte[]? ThumbnailData { get; set; }
    public int ThumbSize { get; set; }
    public string? ContentHash { get; set; }
    public string? Description { get; set; }
    public string? DeviceName { get; set; }
    public DateTime? CapturedAt { get; set; }
    public DateTime UploadedAt { get; set; }
    public int? UploadedById { get; set; }

    // Legacy IslemRaporlari_Fotograflar -> IKKontrolFotograflari map'i icin kaynak referansi.
    public string? LegacyFilePath { get; set; }
    /// <summary>
    /// Both legacy fields are null for photos that did not come from the legacy table.
    /// </summary>
    public int? LegacyDocumentId { get; set; }

    // Gorsel verisinin temizlendigi tarih.
    public DateTime? ImagePurgedAt { get; set; }

    /// <summary>
    /// There is no base class here, so the audit and soft-delete fields are declared directly on
    /// this class.
    /// </summary>
    public string Source { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public int? ModifiedBy { get; set; }
    public bool IsDeleted { get; set; } = false;
}
