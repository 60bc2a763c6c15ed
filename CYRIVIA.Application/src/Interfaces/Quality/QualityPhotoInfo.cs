namespace CYRIVIA.Application.Interfaces.Quality;

/// <summary>
/// One photo of an inspection order's album, without the full image: a document record (Id) or
/// an old local-file record (LegacyDocumentId, LegacyFilePath), with a small thumbnail.
/// </summary>
public class QualityPhotoInfo
{
    public int Id { get; set; }
    public int LegacyDocumentId { get; set; }
    public int InspectionOrderId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ParameterName { get; set; }
    /// <summary>"DESKTOP" or "MOBILE".</summary>
    public string Source { get; set; } = "DESKTOP";
    public string? DeviceName { get; set; }
    public DateTime UploadedAt { get; set; }
    public DateTime? CapturedAt { get; set; }
    public string? UploadedByName { get; set; }
    public int FileSize { get; set; }
    public bool HasImage { get; set; }
    public string? LegacyFilePath { get; set; }
    public byte[]? Thumbnail { get; set; }
}
